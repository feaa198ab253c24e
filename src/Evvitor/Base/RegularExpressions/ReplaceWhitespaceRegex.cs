/*
 * Finds runs of one or more whitespace characters. ReplaceWhitespaceRegex supplies the pattern and
 * a factory that creates ReplaceWhitespaceRegexRunner73. In the runner, FindFirstChar skips to the
 * first class character and Go extends the match greedily from there.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceWhitespaceRegexRunner73 : RegexRunner
    {
        private const string WhitespaceClass = "\0\0\u0001d";

        protected override void Go()
        {
            string text = runtext;
            int start = runtextpos;
            int end = runtextend;
            int pos = start;

            CheckTimeout();
            // The first character must be in the class. The loop below then swallows every
            // following class character, so one match covers the entire run.
            if (pos >= end || !RegexRunner.CharInClass(text[pos], WhitespaceClass))
            {
                runtextpos = start;
                return;
            }
            pos++;

            CheckTimeout();
            while (pos < end && RegexRunner.CharInClass(text[pos], WhitespaceClass))
                pos++;

            CheckTimeout();
            // Group 0 is the only group, which agrees with capsize = 1.
            Capture(0, start, pos);
            runtextpos = pos;
        }

        protected override bool FindFirstChar()
        {
            // Scans forward one character at a time. For example, with "ab  c" from 0, 'a' and 'b'
            // are rejected, ' ' at index 2 is accepted, pos has already advanced to 3, and
            // runtextpos is set back to 2.
            int pos = runtextpos;
            string text = runtext;
            int len = runtextend - pos;
            if (len > 0)
            {
                while (true)
                {
                    len--;
                    if (RegexRunner.CharInClass(text[pos++], WhitespaceClass))
                    {
                        runtextpos = pos - 1;
                        return true;
                    }
                    if (len <= 0)
                    {
                        // Every remaining character was rejected, so runtextpos ends at
                        // runtextend.
                        runtextpos = pos;
                        return false;
                    }
                }
            }
            // An empty remaining range returns false without touching runtextpos.
            return false;
        }

        protected override void InitTrackCount()
        {
            runtrackcount = 4;
        }

        public ReplaceWhitespaceRegexRunner73()
        {
        }
    }

    internal class ReplaceWhitespaceRegexFactory73 : RegexRunnerFactory
    {
        protected override RegexRunner CreateInstance()
        {
            return new ReplaceWhitespaceRegexRunner73();
        }
    }


    public class ReplaceWhitespaceRegex : Regex
    {
        public ReplaceWhitespaceRegex()
        {
            pattern = "\\s+";
            roptions = RegexOptions.None;
            internalMatchTimeout = TimeSpan.FromTicks(-10000L);
            factory = new ReplaceWhitespaceRegexFactory73();
            capsize = 1;
            InitializeReferences();
        }

        public ReplaceWhitespaceRegex(TimeSpan timeout)
            : this()
        {
            Regex.ValidateMatchTimeout(timeout);
            internalMatchTimeout = timeout;
        }
    }
}
