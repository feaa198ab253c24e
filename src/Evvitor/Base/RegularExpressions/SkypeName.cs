/*
 * Packages the Skype-name pattern as a Regex subclass, optionally with a match timeout.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
    /// <summary>
    ///    Matches a Skype user name.
    /// </summary>
    public class SkypeName : System.Text.RegularExpressions.Regex {
        /// <summary>
        /// Unanchored, so it matches inside longer text; a letter plus 5 to 31 more characters
        /// gives 6 to 32 in all.
        /// </summary>
        private const string Pattern = "[a-zA-Z][a-zA-Z0-9\\.,\\-_]{5,31}";

        public SkypeName()
            : base(Pattern, RegexOptions.None) {
        }

        public SkypeName(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout) {
        }
    }
}
