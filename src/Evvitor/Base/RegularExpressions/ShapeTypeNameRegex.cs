using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
    /// <summary>
    ///    Matches a shape type name written as an upper-case GUID.
    /// </summary>
    public class ShapeTypeNameRegex : System.Text.RegularExpressions.Regex {
        /// <summary>
        /// Without IgnoreCase, lower-case hex is rejected. Groups are 8-4-4-4-12 hex digits, 36
        /// characters in all, with no braces allowed.
        /// </summary>
        private const string Pattern = "^[0-9A-F]{8}-([0-9A-F]{4}-){3}[0-9A-F]{12}$";

        public ShapeTypeNameRegex()
            : base(Pattern, RegexOptions.None) {
        }

        public ShapeTypeNameRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout) {
        }
    }
}
