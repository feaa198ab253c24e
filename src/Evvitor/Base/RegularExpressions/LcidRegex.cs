/*
 * Checks, ignoring case, that a whole string is LCID_ followed by three to five digits; for
 * example, lcid_1033 matches but LCID_12 does not.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class LcidRegex : System.Text.RegularExpressions.Regex
    {
        private const string LcidPattern = "^LCID_\\d{3,5}$";

        public LcidRegex()
            : base(LcidPattern, RegexOptions.IgnoreCase, Regex.InfiniteMatchTimeout)
        {
        }

        public LcidRegex(TimeSpan matchTimeout)
            : base(LcidPattern, RegexOptions.IgnoreCase, matchTimeout)
        {
        }
    }
}
