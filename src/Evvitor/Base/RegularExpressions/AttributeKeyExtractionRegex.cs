/*
 * Implements the single-line pattern `(?<Key>.*)` directly, with no search and no backtracking:
 * the text from the starting position to the end becomes the match and its Key group.
 * AttributeKeyExtractionRegex gives the base Regex the pattern text, options, group names and the
 * factory that creates these runners.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    internal
    class AttributeKeyExtractionRegexRunner5 : RegexRunner
    {
        protected override void
        Go()
        {
            int start = runtextpos;
            int end = runtextend;
            CheckTimeout();

            // In single-line mode '.' accepts every character, so the key runs to the end of the text.
            Capture(1, start, end);
            // Group 0 and Key cover the same span, so for "data-id" starting at 0 both are [0,7).
            // An empty remainder still yields an empty match rather than none.
            Capture(0, start, end);
            runtextpos = end;
        }

        protected override bool
        FindFirstChar()
        {
            // A match can start at any position, so no scan is done.
            return true;
        }

        protected override void
        InitTrackCount()
        {
            runtrackcount = 6;
        }
    }

    internal
    class AttributeKeyExtractionRegexFactory5: RegexRunnerFactory
    {
        protected override RegexRunner
        CreateInstance()
        {
            return new AttributeKeyExtractionRegexRunner5();
        }
    }

    /// <summary>
    /// Custom Regex type always compiled into the assembly.
    /// </summary>
    public class AttributeKeyExtractionRegex: Regex
    {
        public
        AttributeKeyExtractionRegex()
        {
            pattern = "(?<Key>.*)";
            roptions = RegexOptions.Singleline;
            // Minus 10000 ticks is minus one millisecond, which is the value Regex treats as no
            // timeout.
            internalMatchTimeout = TimeSpan.FromTicks(-10000);
            factory = new AttributeKeyExtractionRegexFactory5();
            capnames = new Hashtable();
            capnames.Add("0", 0);
            capnames.Add("Key", 1);
            capslist = new String[] {"0", "Key"};
            capsize = 2;
            InitializeReferences();
        }

        public
        AttributeKeyExtractionRegex(TimeSpan timeout)
            : this()
        {
            ValidateMatchTimeout(timeout);
            // ValidateMatchTimeout rejects values outside the range Regex accepts before the
            // default is replaced.
            this.internalMatchTimeout = timeout;
        }
    }
}
