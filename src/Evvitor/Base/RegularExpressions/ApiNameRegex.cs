/*
 * Regex built from one fixed pattern that extracts name parts from dotted identifiers; callers
 * choose a match timeout or none.
 */
namespace Evvitor.Base.RegularExpressions
{
    #region Regex1 Class
    using System;
    using System.Text.RegularExpressions;

    public class ApiNameRegex : Regex
    {
        /// <summary>
        /// Example: Foo.BTX_Get_All gives first Get and additional All, while a.b.Run fails the
        /// first form and gives last Run.
        /// </summary>
        private const string Pattern = @"^[A-Za-z.]*[A-Z]TX?_(?<first>[^_]+)(_(?<additional>[^_]*))*$|^[A-Za-z.]*\.(?<last>[^.]+)$";

        public ApiNameRegex()
            : base(Pattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
        {
        }

        public ApiNameRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout)
        {
        }
    }
    #endregion
}
