/*
 * Matches single HTML tags, whether opening, closing or self-closing, with optional attributes,
 * such as <a href="x">, </p> or <br/>; the timeout constructor validates the given timeout and
 * replaces the default unlimited one.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class RemoveHtmlRegex : Regex
    {
        public RemoveHtmlRegex()
          : base("</?\\w+((\\s+\\w+(\\s*=\\s*(?:\".*?\"|\'.*?\'|[^\'\">\\s]+))?)+\\s*|\\s*)/?>", RegexOptions.None, Regex.InfiniteMatchTimeout)
        {
        }

        public RemoveHtmlRegex(TimeSpan matchTimeout)
          : this()
        {
            Regex.ValidateMatchTimeout(matchTimeout);
            this.internalMatchTimeout = matchTimeout;
        }
    }
}
