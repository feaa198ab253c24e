using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
    /// <summary>
    ///    Matches a quoted parameter placeholder of the form
    ///    '##name' or '##name:default'.
    /// </summary>
    public class SetCommonParametersRegex : System.Text.RegularExpressions.Regex {
        /// <summary>
        /// The name stops at the first colon, but the default may contain colons. For example,
        /// '##port:80' gives name "port" and default "80". Not anchored, so several placeholders
        /// can match in one string.
        /// </summary>
        private const string Pattern = "'##(?<name>[^:']+)(:(?<default>[^']+))?'";

        public SetCommonParametersRegex()
            : base(Pattern, RegexOptions.None) {
        }

        public SetCommonParametersRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout) {
        }
    }
}
