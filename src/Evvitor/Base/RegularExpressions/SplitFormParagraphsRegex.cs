using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions {
    /// <summary>
    ///    Matches two or more consecutive line feeds separating paragraphs.
    /// </summary>
    public class SplitFormParagraphsRegex : System.Text.RegularExpressions.Regex {
        /// <summary>
        /// Only bare line feeds count, so "\r\n\r\n" does not match because a carriage return sits
        /// between the feeds.
        /// </summary>
        private const string Pattern = "\n{2,}";

        public SplitFormParagraphsRegex()
            : base(Pattern, RegexOptions.None) {
        }

        public SplitFormParagraphsRegex(TimeSpan matchTimeout)
            : base(Pattern, RegexOptions.None, matchTimeout) {
        }
    }
}
