/*
 * Supplies a one-character word-delimiter pattern as a Regex subclass, optionally with a match
 * timeout.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
    /// <summary>
    ///    Matches a single word delimiter (whitespace, '-', '/', '=' or '\').
    /// </summary>
    public class SplitAtWordDelimiterRegex : System.Text.RegularExpressions.Regex {
        /// <summary>
        /// The capturing group makes Regex.Split keep each delimiter, so "a-b c" splits into "a",
        /// "-", "b", " ", "c".
        /// </summary>
        private const string Pattern = "([\\s-/=\\\\])";

        public SplitAtWordDelimiterRegex()
            : base(Pattern, RegexOptions.None) {
        }

        public SplitAtWordDelimiterRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout) {
        }
    }
}
