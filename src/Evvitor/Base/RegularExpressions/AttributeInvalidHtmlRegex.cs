/*
 * Regex that finds the literal texts &#11; and &0x0b;.
 */
namespace Evvitor.Base.RegularExpressions
{
    #region Regex4 Class
    using System;
    using System.Text.RegularExpressions;

    public class AttributeInvalidHtmlRegex : Regex
    {
        /// <summary>
        /// The match is case-sensitive under RegexOptions.None, so &amp;0x0B; or &amp;#x0b; does
        /// not match.
        /// </summary>
        private const string Pattern = "&(#11|0x0b);";

        public AttributeInvalidHtmlRegex()
            : base(Pattern, RegexOptions.None, Regex.InfiniteMatchTimeout)
        {
        }

        /// <summary>
        /// With a finite timeout, a match that runs too long throws RegexMatchTimeoutException.
        /// </summary>
        public AttributeInvalidHtmlRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout)
        {
        }
    }
    #endregion
}
