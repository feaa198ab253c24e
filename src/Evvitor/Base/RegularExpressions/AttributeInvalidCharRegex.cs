/*
 * Regex that finds each character outside the allowed set of tab, line feed, carriage return and
 * the listed ranges.
 */
namespace Evvitor.Base.RegularExpressions
{
    #region Regex3 Class
    using System;
    using System.Text.RegularExpressions;

    public class AttributeInvalidCharRegex : Regex
    {
        /// <summary>
        /// Matching works per UTF-16 unit, so each surrogate half falls outside these ranges and
        /// matches.
        /// </summary>
        private const string Pattern = @"[^\t\n\r -\uD7FF\uE000-�]";

        public AttributeInvalidCharRegex()
            : base(Pattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
        {
        }

        public AttributeInvalidCharRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout)
        {
        }
    }
    #endregion
}
