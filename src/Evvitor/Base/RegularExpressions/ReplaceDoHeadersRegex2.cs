using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    /// <summary>
    /// Provide methods for text processing to replace headers underlined with '---'.
    /// </summary>
    public class ReplaceDoHeadersRegex2 : Regex
    {
        /// <summary>
        /// Same shape as the "=" header, but it matches any line followed by a line of "-" only.
        /// Group 1 is the title, and the trailing newlines are consumed.
        /// </summary>
        private const string HeaderPattern = @"^(.+)[ \t]*\n-+[ \t]*\n+";

        /// <summary>
        /// Without Multiline only a header on the very first line could match.
        /// </summary>
        private const RegexOptions HeaderOptions = RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace;

        /// <summary>
        /// Itialize the regex string.
        /// </summary>
        public ReplaceDoHeadersRegex2()
            : this(InfiniteMatchTimeout)
        {
        }

        /// <summary>
        /// Itialize the regex string with a match timeout.
        /// </summary>
        /// <param name="matchTimeout">The time a single match may take.</param>
        public ReplaceDoHeadersRegex2(TimeSpan matchTimeout)
            : base(HeaderPattern, HeaderOptions, matchTimeout)
        {
        }
    }
}
