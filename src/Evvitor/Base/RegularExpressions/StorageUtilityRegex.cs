/*
 * Finds bracketed tokens shaped like "[AT_NAME:key]" or "[ATX_NAME:key]", capturing the attribute
 * type and the hex-and-dash origin key as groups 1 and 2. StorageUtilityRegex sets the pattern,
 * the group names and numbers and the runner factory. For each match attempt the base Regex gets a
 * runner from the factory, and the runner's FindFirstChar and Go work as a pair. FindFirstChar
 * moves runtextpos to the next '[' and Go tries to complete a match from exactly that position.
 */
#pragma warning disable 1591

namespace Evvitor.Base.RegularExpressions
{
    using System;
    using System.Text.RegularExpressions;
    
    
    internal class StorageUtilityRegexRunner81 : System.Text.RegularExpressions.RegexRunner
    {
        
        /// <summary>
        /// Go works outward from the '[' and then backtracks by hand. It tries the optional X
        /// present and then absent, and it shortens the name and key runs one character at a time,
        /// longest first, until ':' and then ']' follow them.
        /// </summary>
        protected override void Go()
        {
            string runtext_local = this.runtext;
            int runtextend_local = this.runtextend;
            int start0 = this.runtextpos;
            this.CheckTimeout();
            if ((start0 >= runtextend_local) || (runtext_local[start0] != '['))
            {
                return;
            }

            int attributeTypeStart = start0 + 1;
            // The length check comes before the two index reads, so "[A" at the end of the text
            // fails here instead of reading past runtextend.
            if ((2 > (runtextend_local - attributeTypeStart))
                        || (runtext_local[attributeTypeStart] != 'A')
                        || (runtext_local[attributeTypeStart + 1] != 'T'))
            {
                return;
            }

            int optionalPos = attributeTypeStart + 2;
            // When an X follows "AT", optionalCount starts at 1, so the form with X is tried first
            // and the form with the underscore straight after "AT" is tried second. Without an X
            // only the second form is tried.
            int optionalCount = ((optionalPos < runtextend_local) && (runtext_local[optionalPos] == 'X')) ? 1 : 0;
            for (; optionalCount >= 0; optionalCount--)
            {
                this.CheckTimeout();
                int underscorePos = optionalPos + optionalCount;
                if ((underscorePos >= runtextend_local) || (runtext_local[underscorePos] != '_'))
                {
                    continue;
                }

                int namePos = underscorePos + 1;
                // The count is the greedy run length, and the loop below gives characters back
                // from its end. A count of 0 skips the loop, because the name needs at least one
                // character.
                int nameLength = this.CountInClass(runtext_local, namePos, runtextend_local, "\0\u0006\00:A[_`");
                for (; nameLength >= 1; nameLength--)
                {
                    this.CheckTimeout();
                    int attributeTypeEnd = namePos + nameLength;
                    if ((attributeTypeEnd >= runtextend_local) || (runtext_local[attributeTypeEnd] != ':'))
                    {
                        continue;
                    }

                    int originKeyStart = attributeTypeEnd + 1;
                    int keyLength = this.CountInClass(runtext_local, originKeyStart, runtextend_local, "\0\b\0-.0:AGag");
                    for (; keyLength >= 1; keyLength--)
                    {
                        this.CheckTimeout();
                        int originKeyEnd = originKeyStart + keyLength;
                        if ((originKeyEnd >= runtextend_local) || (runtext_local[originKeyEnd] != ']'))
                        {
                            continue;
                        }

                        // For "[ATX_FOO:ab-12]" at 0: attributeTypeStart 1, attributeTypeEnd 8,
                        // originKeyStart 9, originKeyEnd 14. Group 1 is "ATX_FOO", group 2 is
                        // "ab-12" and group 0 spans 0 to 15.
                        this.Capture(1, attributeTypeStart, attributeTypeEnd);
                        this.Capture(2, originKeyStart, originKeyEnd);
                        this.Capture(0, start0, originKeyEnd + 1);
                        // Moving runtextpos past the ']' makes the next match attempt resume after
                        // this token.
                        this.runtextpos = originKeyEnd + 1;
                        return;
                    }
                }
            }

            // No combination fit, so nothing is captured and runtextpos stays at the '['. The base
            // runner treats that as a failed attempt at this position.
            this.runtextpos = start0;
        }
        
        /// <summary>
        /// Counts the characters from position toward end while each one is in charClass, and
        /// returns 0 if the first one is not. The timeout check every 2000 characters keeps a very
        /// long run subject to the match timeout.
        /// </summary>
        private int CountInClass(string text, int position, int end, string charClass)
        {
            int count = 0;
            while (((position + count) < end) && RegexRunner.CharInClass(text[position + count], charClass))
            {
                count++;
                if ((count % 2000) == 0)
                {
                    this.CheckTimeout();
                }
            }
            return count;
        }
        
        /// <summary>
        /// Stops runtextpos on the next '[' so that Go only starts where a match can begin. When
        /// none is left, it parks runtextpos at the end and returns false, which ends the search.
        /// </summary>
        protected override bool FindFirstChar()
        {
            string runtext_local = this.runtext;
            int runtextend_local = this.runtextend;
            for (int position = this.runtextpos; position < runtextend_local; position++)
            {
                if (runtext_local[position] == '[')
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
            base.runtrackcount = 10;
        }
    }

    internal class StorageUtilityRegexFactory81 : System.Text.RegularExpressions.RegexRunnerFactory
    {
        
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            return new StorageUtilityRegexRunner81();
        }
    }

    public class StorageUtilityRegex : System.Text.RegularExpressions.Regex
    {
        
        public StorageUtilityRegex()
        {
            // The numbers in capnames and capslist must agree with the Capture calls in Go: 0 is
            // the whole match, 1 is attributeType and 2 is originKey.
            this.pattern = "\\[(?<attributeType>ATX?_[A-Z0-9_]+):(?<originKey>[a-fA-F0-9\\-]+)\\]";
            this.roptions = System.Text.RegularExpressions.RegexOptions.None;
            // -10000 ticks is -1 millisecond, the value Regex uses for an infinite timeout, so
            // instances built with this constructor never time out.
            this.internalMatchTimeout = System.TimeSpan.FromTicks(-10000L);
            this.factory = new StorageUtilityRegexFactory81();
            this.capnames = new System.Collections.Hashtable();
            this.capnames.Add("0", 0);
            this.capnames.Add("attributeType", 1);
            this.capnames.Add("originKey", 2);
            this.capslist = new string[3];
            this.capslist[0] = "0";
            this.capslist[1] = "attributeType";
            this.capslist[2] = "originKey";
            this.capsize = 3;
            this.InitializeReferences();
        }
        
        public StorageUtilityRegex(System.TimeSpan matchTimeout) : 
                this()
        {
            // ValidateMatchTimeout throws for values that are not positive and in range, except
            // the infinite value, so an invalid argument never replaces the default set by this().
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            this.internalMatchTimeout = matchTimeout;
        }
    }
}

#pragma warning restore 1591
