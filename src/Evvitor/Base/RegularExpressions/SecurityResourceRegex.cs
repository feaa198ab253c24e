using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
    /// <summary>
    ///    Matches a security resource reference of the form
    ///    "security::KEY" or "security::KEY.ATTRIBUTE".
    /// </summary>
    public class SecurityResourceRegex : System.Text.RegularExpressions.Regex {
        /// <summary>
        /// IgnoreCase also lets the "security::" prefix match in any case. KEY forbids underscores
        /// but ATTRIBUTE allows them, and the anchors reject surrounding text.
        /// </summary>
        private const string Pattern = "^security::(?<KEY>[a-zA-Z0-9]+)(\\.(?<ATTRIBUTE>[a-zA-Z0-9_]+))?$";

        public SecurityResourceRegex()
            : base(Pattern, RegexOptions.IgnoreCase) {
        }

        public SecurityResourceRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.IgnoreCase, matchTimeout) {
        }
    }
}
