/*
 * Tests whether a whole string is one brace pair with at least one inner character and no inner
 * closing brace, so "{}" and nested objects fail.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class FullJsonRegex : System.Text.RegularExpressions.Regex
    {
        private const string FullJsonPattern = "^{[^}]+}$";

        public FullJsonRegex()
            : base(FullJsonPattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
        {
        }

        public FullJsonRegex(TimeSpan matchTimeout)
            : base(FullJsonPattern, RegexOptions.None, matchTimeout)
        {
        }
    }
}
