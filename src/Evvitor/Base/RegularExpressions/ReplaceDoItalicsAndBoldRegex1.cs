using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    /// <summary>
    /// Provide methods for text processing to replace items like '**emphasis**'.
    /// </summary>
    public class ReplaceDoItalicsAndBoldRegex1 : Regex
    {
        /// <summary>
        /// Group 1 is the opening "**" or "__", and \1 demands the same pair to close. The
        /// lookarounds keep the inner text from starting or ending with whitespace. The lazy
        /// content stops at the first matching pair, so "**a** and **b**" gives two matches.
        /// </summary>
        private const string BoldPattern = @"(\*\*|__) (?=\S) (.+?[*_]*) (?<=\S) \1";

        // Note: Singleline is important here.
        private const RegexOptions BoldOptions = RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace;

        /// <summary>
        /// Itialize the regex string.
        /// </summary>
        public ReplaceDoItalicsAndBoldRegex1()
            : this(InfiniteMatchTimeout)
        {
        }

        /// <summary>
        /// Itialize the regex string with a match timeout.
        /// </summary>
        /// <param name="matchTimeout">The time a single match may take.</param>
        public ReplaceDoItalicsAndBoldRegex1(TimeSpan matchTimeout)
            : base(BoldPattern, BoldOptions, matchTimeout)
        {
        }
    }
}
