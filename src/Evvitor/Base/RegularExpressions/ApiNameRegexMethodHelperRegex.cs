/*
 * Regex with the same pattern text and constructors as ApiNameRegex, kept as a distinct type; the
 * timeout overload bounds each match.
 */
namespace Evvitor.Base.RegularExpressions
{
    #region Regex2 Class
    using System;
    using System.Text.RegularExpressions;

    public class ApiNameRegexMethodHelperRegex : Regex
    {
        /// <summary>
        /// The first and additional groups fill only for the T or TX underscore form, and last only
        /// for the dotted form; additional repeats, so each segment sits in its Captures.
        /// </summary>
        private const string Pattern = @"^[A-Za-z.]*[A-Z]TX?_(?<first>[^_]+)(_(?<additional>[^_]*))*$|^[A-Za-z.]*\.(?<last>[^.]+)$";

        public ApiNameRegexMethodHelperRegex()
            : base(Pattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
        {
        }

        public ApiNameRegexMethodHelperRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout)
        {
        }
    }
    #endregion
}
