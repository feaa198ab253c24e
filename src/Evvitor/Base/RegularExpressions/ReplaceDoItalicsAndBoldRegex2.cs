using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    /// <summary>
    /// Provide methods for text processing to replace items like '*emphasis*'.
    /// </summary>
    public class ReplaceDoItalicsAndBoldRegex2 : Regex
    {
        /// <summary>
        /// The lazy (.+?) stops at the first closing marker of the same kind, so "*a* b *c*" yields
        /// "a" and "c" rather than one span. With Singleline the emphasis may span line breaks, and
        /// "* a*" fails because the opener is followed by a space.
        /// </summary>
        private const string ItalicPattern = @"
                    ([*_])                                    # a star or an underscore to start with
                    (?= \S)                                   # make sure the next caracter is not whitespace
                      (.+?)                                   # the entire content of the emphasis
                     (?<=\S)                                  # A closing marker must not be preceded by whitespace
                     \1
                    ";

        // Note: Singleline is important here.
        private const RegexOptions ItalicOptions = RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace;

        /// <summary>
        /// Itialize the regex string.
        /// </summary>
        public ReplaceDoItalicsAndBoldRegex2()
            : this(InfiniteMatchTimeout)
        {
        }

        /// <summary>
        /// Itialize the regex string with a match timeout.
        /// </summary>
        /// <param name="matchTimeout">The time a single match may take.</param>
        public ReplaceDoItalicsAndBoldRegex2(TimeSpan matchTimeout)
            : base(ItalicPattern, ItalicOptions, matchTimeout)
        {
        }
    }
}
