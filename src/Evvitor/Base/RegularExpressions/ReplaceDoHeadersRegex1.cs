using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    /// <summary>
    /// Provide methods for text processing to replace headers underlined with '==='.
    /// </summary>
    public class ReplaceDoHeadersRegex1 : Regex
    {
        /// <summary>
        /// Group 1 takes the title line, and trailing spaces before the newline may fall into it
        /// since (.+) is greedy. The run of "=" must be followed by a newline, so an underline on
        /// the last line without a trailing newline does not match. All following blank lines are
        /// consumed.
        /// </summary>
        private const string HeaderPattern = @"^(.+)[ \t]*\n=+[ \t]*\n+";

        /// <summary>
        /// Multiline lets ^ match at the start of any line, not only at the start of the input.
        /// </summary>
        private const RegexOptions HeaderOptions = RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace;

        /// <summary>
        /// Itialize the regex string.
        /// </summary>
        public ReplaceDoHeadersRegex1()
            : this(InfiniteMatchTimeout)
        {
        }

        /// <summary>
        /// Itialize the regex string with a match timeout.
        /// </summary>
        /// <param name="matchTimeout">The time a single match may take.</param>
        public ReplaceDoHeadersRegex1(TimeSpan matchTimeout)
            : base(HeaderPattern, HeaderOptions, matchTimeout)
        {
        }
    }
}
