/*
 * Matches bracketed tokens of the form [Name|expr:Format], where both the pipe-prefixed expression
 * and the colon-prefixed format are optional.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class FormatterRegex : System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// The expr part may contain nested square brackets; the open group counts them, and an
        /// unclosed one makes the match fail.
        /// </summary>
        private const string FormatterPattern = "\\[(?>(?<FullName>(?<Name>[a-zA-Z_0-9#\\.\\-]+)(?:\\|(?<Regex>(?>\\[(?<open>)|[^\\[\\]]+|(?(open)\\](?<-open>)))*(?(open)(?!))))?(?:\\:(?<Format>[a-zA-Z_0-9#$€\\.\\,\\-\\s]+))?))\\]";

        public FormatterRegex()
            : base(FormatterPattern, RegexOptions.CultureInvariant, Regex.InfiniteMatchTimeout)
        {
        }

        public FormatterRegex(TimeSpan matchTimeout)
            : base(FormatterPattern, RegexOptions.CultureInvariant, matchTimeout)
        {
        }
    }
}
