/*
 * Finds a hyphen-prefixed word with whitespace on both sides and captures the word as op, ignoring
 * case; "a -eq b" captures "eq", but "-eq" at the string's start does not match.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class OperatorExpressionStorageFindEntityUtilityRegex : System.Text.RegularExpressions.Regex
    {
        public OperatorExpressionStorageFindEntityUtilityRegex()
            : base("\\s\\-(?<op>\\w+)\\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase, Regex.InfiniteMatchTimeout)
        {
        }

        public OperatorExpressionStorageFindEntityUtilityRegex(TimeSpan matchTimeout)
            : this()
        {
            // Checks the range before replacing the chained constructor's infinite timeout.
            ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
