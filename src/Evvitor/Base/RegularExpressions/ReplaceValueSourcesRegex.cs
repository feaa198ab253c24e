/*
 * Recognises one `data-elrotix-display-value-source="TYPE:KEY"` attribute and captures its type
 * and key parts. ReplaceValueSourcesRegex sets up the pattern text, group names and factory. Regex
 * calls then go through the factory to ReplaceValueSourcesRegexRunner72. In the runner,
 * FindFirstChar jumps to the next literal prefix and Go matches the rest from there in one forward
 * pass.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceValueSourcesRegexRunner72 : RegexRunner
    {
        /// <summary>
        /// FindFirstChar locates this literal and Go re-checks it, both with ordinal,
        /// case-sensitive comparison.
        /// </summary>
        private const string AttributePrefix = "data-elrotix-display-value-source=\"";
        private const string AttributeTypeClass = "\0\u0006\00:A[_`";
        private const string OriginKeyClass = "\0\u0008\0-.0:AGag";

        /// <summary>
        /// Tries a single match starting exactly at runtextpos, with no backtracking. Any failed
        /// step restores runtextpos to start and records no capture, so the engine treats that
        /// position as a miss.
        /// </summary>
        protected override void Go()
        {
            string text = runtext;
            int start = runtextpos;
            int end = runtextend;
            int pos = start;

            CheckTimeout();
            if (end - pos < AttributePrefix.Length || string.CompareOrdinal(text, pos, AttributePrefix, 0, AttributePrefix.Length) != 0)
            {
                runtextpos = start;
                return;
            }
            pos += AttributePrefix.Length;

            CheckTimeout();
            int attributeTypeStart = pos;
            // The type must begin with "AT", optionally followed by "X" and then "_". For example,
            // "ATX_" and "AT_" both pass, while "AX_" fails here.
            if (end - pos < 2 || text[pos] != 'A' || text[pos + 1] != 'T')
            {
                runtextpos = start;
                return;
            }
            pos += 2;
            if (pos < end && text[pos] == 'X')
                pos++;

            CheckTimeout();
            if (pos >= end || text[pos] != '_')
            {
                runtextpos = start;
                return;
            }
            pos++;

            CheckTimeout();
            int classStart = pos;
            // Consumes the longest run of type characters, and at least one is required. The run
            // ends at the first character outside the class, which must then be the ':' checked
            // below.
            while (pos < end && RegexRunner.CharInClass(text[pos], AttributeTypeClass))
                pos++;
            if (pos == classStart)
            {
                runtextpos = start;
                return;
            }
            int attributeTypeEnd = pos;

            CheckTimeout();
            if (pos >= end || text[pos] != ':')
            {
                runtextpos = start;
                return;
            }
            pos++;

            CheckTimeout();
            int originKeyStart = pos;
            // Takes the key greedily up to the first non-key character, which must be the closing
            // quote, so an empty key or any stray character fails the match.
            while (pos < end && RegexRunner.CharInClass(text[pos], OriginKeyClass))
                pos++;
            if (pos == originKeyStart)
            {
                runtextpos = start;
                return;
            }
            int originKeyEnd = pos;

            CheckTimeout();
            if (pos >= end || text[pos] != '\"')
            {
                runtextpos = start;
                return;
            }
            pos++;

            CheckTimeout();
            // Group numbers 1 and 2 match the capnames entries attributeType and originKey. Group
            // 0 spans the whole attribute including the closing quote, and runtextpos moves past
            // it so the next search resumes after this match.
            Capture(1, attributeTypeStart, attributeTypeEnd);
            Capture(2, originKeyStart, originKeyEnd);
            Capture(0, start, pos);
            runtextpos = pos;
        }

        protected override bool FindFirstChar()
        {
            // Searches only the remaining range [runtextpos, runtextend) and places runtextpos on
            // the prefix for Go to verify.
            int index = runtext.IndexOf(AttributePrefix, runtextpos, runtextend - runtextpos, StringComparison.Ordinal);
            if (index >= 0)
            {
                runtextpos = index;
                return true;
            }
            // With no further prefix, moving runtextpos to the end tells the engine that the scan
            // is finished.
            runtextpos = runtextend;
            return false;
        }

        protected override void InitTrackCount()
        {
            runtrackcount = 10;
        }

        public ReplaceValueSourcesRegexRunner72()
        {
        }
    }

    internal class ReplaceValueSourcesRegexFactory72 : RegexRunnerFactory
    {
        protected override RegexRunner CreateInstance()
        {
            return new ReplaceValueSourcesRegexRunner72();
        }
    }


    public class ReplaceValueSourcesRegex : Regex
    {
        public ReplaceValueSourcesRegex()
        {
            pattern = "data-elrotix-display-value-source=\"(?<attributeType>ATX?_[A-Z0-9_]+):(?<originKey>[a-fA-F0-9\\-]+)\"";
            roptions = RegexOptions.None;
            // Minus 10000 ticks is minus one millisecond, the value Regex uses as its infinite
            // match timeout, so this constructor sets no time limit.
            internalMatchTimeout = TimeSpan.FromTicks(-10000L);
            factory = new ReplaceValueSourcesRegexFactory72();
            capnames = new Hashtable();
            capnames.Add("0", (object)0);
            capnames.Add("attributeType", (object)1);
            capnames.Add("originKey", (object)2);
            capslist = new string[3];
            capslist[0] = "0";
            capslist[1] = "attributeType";
            capslist[2] = "originKey";
            capsize = 3;
            InitializeReferences();
        }

        public ReplaceValueSourcesRegex(TimeSpan timeout)
            : this()
        {
            // Rejects out-of-range timeouts by throwing before the value replaces the infinite
            // default set by this().
            Regex.ValidateMatchTimeout(timeout);
            internalMatchTimeout = timeout;
        }
    }
}
