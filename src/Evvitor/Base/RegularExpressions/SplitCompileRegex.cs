/*
 * Wraps a quote-and-whitespace separator pattern in a Regex subclass, optionally with a match
 * timeout.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
    /// <summary>
    ///    Matches a run of quotes and whitespace.
    /// </summary>
    public class SplitCompileRegex : System.Text.RegularExpressions.Regex {
        /// <summary>
        /// Each run of quotes and whitespace is one separator, so Regex.Split on cmd "x y" yields
        /// "cmd", "x", "y" and a trailing empty string.
        /// </summary>
        private const string Pattern = "[\"\"\\s]+";

        public SplitCompileRegex()
            : base(Pattern, RegexOptions.IgnorePatternWhitespace) {
        }

        public SplitCompileRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.IgnorePatternWhitespace, matchTimeout) {
        }
    }
}
