/*
 * Finds names in braces, putting Name from "{Name}" in the PROPERTY group; the timeout constructor
 * runs the default one, then replaces its unlimited timeout with a validated one.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class PropertyRegex : Regex
    {
        public PropertyRegex()
        {
            this.pattern = "{(?<PROPERTY>[^{]+)}";
            this.roptions = RegexOptions.None;
            // Minus 10000 ticks is minus one millisecond, the value of Regex.InfiniteMatchTimeout,
            // so matches have no time limit.
            this.internalMatchTimeout = TimeSpan.FromTicks(-10000L);
            this.factory = new PropertyRegexFactory32();
            this.capnames = new System.Collections.Hashtable();
            this.capnames.Add("0", 0);
            this.capnames.Add("PROPERTY", 1);
            this.capslist = new string[2];
            this.capslist[0] = "0";
            this.capslist[1] = "PROPERTY";
            this.capsize = 2;
            this.InitializeReferences();
        }

        public PropertyRegex(TimeSpan matchTimeout)
          : this()
        {
            Regex.ValidateMatchTimeout(matchTimeout);
            this.internalMatchTimeout = matchTimeout;
        }
    }
}
