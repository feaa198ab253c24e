/*
 * Matches a DOCTYPE declaration: the text "<!DOCTYPE", in any letter case, followed by one or more
 * characters other than '>' and then '>'. The regex is built with IgnoreCase, and the runner
 * honours it by lowercasing the input with the current culture before comparing. FindFirstChar
 * finds where the prefix occurs, and Go extends the match to the closing '>'. Only the whole
 * match, group 0, is captured.
 */
#pragma warning disable 1591

namespace Evvitor.Base.RegularExpressions
{
    using System;
    using System.Text.RegularExpressions;
    
    
    internal class SvgDocTypeRegexRunner83 : System.Text.RegularExpressions.RegexRunner
    {
        
        /// <summary>
        /// The prefix is stored in lowercase because each input character is lowercased before it
        /// is compared against it.
        /// </summary>
        private const string Prefix = "<!doctype";
        
        protected override void Go()
        {
            // Lowercasing follows the current culture, so which characters count as equal depends
            // on that culture's case rules.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            string runtext_local = this.runtext;
            int runtextend_local = this.runtextend;
            int start0 = this.runtextpos;
            this.CheckTimeout();
            if (!StartsWithPrefix(runtext_local, start0, runtextend_local, culture))
            {
                return;
            }

            int bodyStart = start0 + Prefix.Length;
            int bodyLength = 0;
            // The body run ends at the first '>' or at the end of the text, so the match never
            // reaches past the first closing '>'.
            while (((bodyStart + bodyLength) < runtextend_local)
                        && (char.ToLower(runtext_local[bodyStart + bodyLength], culture) != '>'))
            {
                bodyLength++;
            }

            // The first pass succeeds whenever the scan stopped on a '>'. Shorter lengths end on
            // characters that are not '>', so an unclosed declaration fails.
            for (; bodyLength >= 1; bodyLength--)
            {
                this.CheckTimeout();
                int bodyEnd = bodyStart + bodyLength;
                if ((bodyEnd >= runtextend_local) || (char.ToLower(runtext_local[bodyEnd], culture) != '>'))
                {
                    continue;
                }

                // For "<!DOCTYPE svg>": bodyStart 9, bodyLength 4 and bodyEnd 13. The match spans
                // 0 to 14 and the next search starts at 14.
                this.Capture(0, start0, bodyEnd + 1);
                this.runtextpos = bodyEnd + 1;
                return;
            }

            // Here "<!doctype>", which has an empty body, and an unclosed prefix both fail without
            // a capture.
            this.runtextpos = start0;
        }
        
        private static bool StartsWithPrefix(string text, int position, int end, System.Globalization.CultureInfo culture)
        {
            // With fewer than nine characters left the prefix cannot fit, and this check keeps the
            // index reads inside the text.
            if (Prefix.Length > (end - position))
            {
                return false;
            }
            for (int index = 0; index < Prefix.Length; index++)
            {
                if (char.ToLower(text[position + index], culture) != Prefix[index])
                {
                    return false;
                }
            }
            return true;
        }
        
        protected override bool FindFirstChar()
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            string runtext_local = this.runtext;
            int runtextend_local = this.runtextend;
            // The loop bound stops the search once fewer characters remain than the prefix needs.
            for (int position = this.runtextpos; (position + Prefix.Length) <= runtextend_local; position++)
            {
                if (StartsWithPrefix(runtext_local, position, runtextend_local, culture))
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
            // This sets the size the base runner uses when it allocates its backtracking storage.
            base.runtrackcount = 4;
        }
    }

    internal class SvgDocTypeRegexFactory83 : System.Text.RegularExpressions.RegexRunnerFactory
    {
        
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            return new SvgDocTypeRegexRunner83();
        }
    }

    public class SvgDocTypeRegex : System.Text.RegularExpressions.Regex
    {
        
        public SvgDocTypeRegex()
        {
            this.pattern = "<!DOCTYPE[^>]+>";
            // IgnoreCase is why the runner compares lowercased characters.
            this.roptions = System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            this.internalMatchTimeout = System.TimeSpan.FromTicks(-10000L);
            this.factory = new SvgDocTypeRegexFactory83();
            // With no named groups, capsize 1 reserves group 0 only.
            this.capsize = 1;
            this.InitializeReferences();
        }
        
        public SvgDocTypeRegex(System.TimeSpan matchTimeout) : 
                this()
        {
            // Out-of-range timeouts throw here before the infinite default is replaced.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            this.internalMatchTimeout = matchTimeout;
        }
    }
}

#pragma warning restore 1591
