/*
 * Matches text made only of one or more asterisks, such as "***"; an empty string does not match.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class MaskedTextRegex : System.Text.RegularExpressions.Regex
    {
        public MaskedTextRegex()
            : base("^\\*+$", System.Text.RegularExpressions.RegexOptions.None, Regex.InfiniteMatchTimeout)
        {
        }

        public MaskedTextRegex(TimeSpan matchTimeout)
            : this()
        {
            // Runs after the chained constructor, so this checked timeout replaces its infinite
            // one.
            ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
