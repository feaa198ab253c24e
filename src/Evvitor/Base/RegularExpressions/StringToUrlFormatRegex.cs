/*
 * Finds "{KEY}" placeholders, where the key is at least one character and contains no '}'. The key
 * is captured as group 1 under the name KEY. The factory supplies the runner. Its FindFirstChar
 * finds the next '{' and its Go completes or rejects the match from there.
 */
#pragma warning disable 1591

namespace Evvitor.Base.RegularExpressions
{
    using System;
    using System.Text.RegularExpressions;
    
    
    internal class StringToUrlFormatRegexRunner82 : System.Text.RegularExpressions.RegexRunner
    {
        
        protected override void Go()
        {
            string runtext_local = this.runtext;
            int runtextend_local = this.runtextend;
            int start0 = this.runtextpos;
            this.CheckTimeout();
            if ((start0 >= runtextend_local) || (runtext_local[start0] != '{'))
            {
                return;
            }

            int keyStart = start0 + 1;
            int keyLength = 0;
            // The scan stops at the first '}' or at the end of the text, so the captured key can
            // never contain '}'.
            while (((keyStart + keyLength) < runtextend_local) && (runtext_local[keyStart + keyLength] != '}'))
            {
                keyLength++;
            }

            // When a '}' was found the first pass succeeds. When the text ran out instead, every
            // shorter length ends on a character that is not '}', so the loop falls through to the
            // failure path.
            for (; keyLength >= 1; keyLength--)
            {
                this.CheckTimeout();
                int keyEnd = keyStart + keyLength;
                if ((keyEnd >= runtextend_local) || (runtext_local[keyEnd] != '}'))
                {
                    continue;
                }

                // For "{id}" at 0: keyStart 1, keyLength 2 and keyEnd 3. KEY is "id", group 0
                // spans 0 to 4 and runtextpos moves to 4.
                this.Capture(1, keyStart, keyEnd);
                this.Capture(0, start0, keyEnd + 1);
                this.runtextpos = keyEnd + 1;
                return;
            }

            // This covers "{}", whose zero-length key never enters the loop, and an unclosed "{".
            // Nothing is captured.
            this.runtextpos = start0;
        }
        
        /// <summary>
        /// Places runtextpos on the next '{', or at the end with false when no '{' remains.
        /// </summary>
        protected override bool FindFirstChar()
        {
            string runtext_local = this.runtext;
            int runtextend_local = this.runtextend;
            for (int position = this.runtextpos; position < runtextend_local; position++)
            {
                if (runtext_local[position] == '{')
                {
                    this.runtextpos = position;
                    return true;
                }
            }

            this.runtextpos = runtextend_local;
            return false;
        }
        
        protected override void InitTrackCount()
        {
            base.runtrackcount = 6;
        }
    }

    internal class StringToUrlFormatRegexFactory82 : System.Text.RegularExpressions.RegexRunnerFactory
    {
        
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            return new StringToUrlFormatRegexRunner82();
        }
    }

    public class StringToUrlFormatRegex : System.Text.RegularExpressions.Regex
    {
        
        public StringToUrlFormatRegex()
        {
            // The single named group KEY gets number 1, which matches the Capture(1, ...) call in
            // the runner.
            this.pattern = "{(?<KEY>[^}]+)}";
            this.roptions = System.Text.RegularExpressions.RegexOptions.None;
            this.internalMatchTimeout = System.TimeSpan.FromTicks(-10000L);
            this.factory = new StringToUrlFormatRegexFactory82();
            this.capnames = new System.Collections.Hashtable();
            this.capnames.Add("0", 0);
            this.capnames.Add("KEY", 1);
            this.capslist = new string[2];
            this.capslist[0] = "0";
            this.capslist[1] = "KEY";
            this.capsize = 2;
            this.InitializeReferences();
        }
        
        public StringToUrlFormatRegex(System.TimeSpan matchTimeout) : 
                this()
        {
            // Out-of-range timeouts throw here before the infinite default from this() is
            // replaced.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            this.internalMatchTimeout = matchTimeout;
        }
    }
}

#pragma warning restore 1591
