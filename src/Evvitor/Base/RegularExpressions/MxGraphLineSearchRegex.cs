/*
 * Finds each data element whose link calls DiagramEditor_ShapeClick with an &quot;-wrapped
 * argument, and captures that argument as the Guid group; Singleline lets the lazy wildcards span
 * line breaks.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    public class MxGraphLineSearchRegex : System.Text.RegularExpressions.Regex
    {
        public MxGraphLineSearchRegex()
            : base("<data\\s+label=\".*?\"\\s+link=\"javascript:parent.DiagramEditor_ShapeClick\\(&quot;(?<Guid>.*?)&quot;\\)\"\\s+id=\"\\d+\"\\s*>.*?</data>", System.Text.RegularExpressions.RegexOptions.Singleline, Regex.InfiniteMatchTimeout)
        {
        }

        public MxGraphLineSearchRegex(TimeSpan matchTimeout)
            : this()
        {
            // Checks the range before overwriting the infinite timeout set by the chained
            // constructor.
            ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
