/*
 * Matches opening and closing script tags, raw or escaped as &lt; and &gt;, ignoring case;
 * Singleline lets the lazy attribute part cross line breaks, and text between the tags is not
 * matched.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class RemoveScriptFromHtmlRegex : Regex
    {
        public RemoveScriptFromHtmlRegex()
          : base("(<|&lt;)script(.*?)(>|&gt;)|(<|&lt;)\\/script(>|&gt;)", RegexOptions.IgnoreCase | RegexOptions.Singleline, Regex.InfiniteMatchTimeout)
        {
        }

        public RemoveScriptFromHtmlRegex(TimeSpan matchTimeout)
          : this()
        {
            Regex.ValidateMatchTimeout(matchTimeout);
            this.internalMatchTimeout = matchTimeout;
        }
    }
}
