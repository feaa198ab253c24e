/*
 * Matches a whole input of the form context::KEY, ignoring case, where KEY is one or more letters
 * or digits, and exposes KEY as a named group. The runner lowercases each prefix character with
 * the current culture and compares it with the lowercase prefix. It then reads key characters
 * greedily and accepts a key end that is at the end of the text or just before a final '\n'.
 * Because the pattern is anchored with ^, any attempt after the start of the text is refused in
 * both FindFirstChar and Go.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    internal
    class ContextNameRegexRunner7 : RegexRunner
    {
        private const string Prefix = "context::";

        protected override void
        Go()
        {
            string text = runtext;
            int start = runtextpos;
            int end = runtextend;
            CheckTimeout();

            if (start > runtextbeg)
            {
                return;
            }

            // Input shorter than the prefix cannot match, and this check also keeps the loop below
            // inside the text.
            if (end - start < Prefix.Length)
            {
                return;
            }
            for (int i = 0; i < Prefix.Length; i++)
            {
                // Example: "Context::Abc1" passes here because 'C' lowercases to 'c'.
                if (char.ToLower(text[start + i], CultureInfo.CurrentCulture) != Prefix[i])
                {
                    return;
                }
            }

            int keyStart = start + Prefix.Length;
            int pos = keyStart;
            while (pos < end && IsKeyChar(text[pos]))
            {
                pos++;
            }

            // Keeping keyEnd above keyStart enforces the {1,} minimum, so "context::" alone
            // captures nothing. For "Context::Abc1" (end 13), keyEnd 13 is accepted and KEY is
            // [9,13).
            for (int keyEnd = pos; keyEnd > keyStart; keyEnd--)
            {
                if (keyEnd >= end - 1 && (keyEnd >= end || text[keyEnd] == '\n'))
                {
                    Capture(1, keyStart, keyEnd);
                    Capture(0, start, keyEnd);
                    runtextpos = keyEnd;
                    return;
                }
            }
        }

        private static bool
        IsKeyChar(char ch)
        {
            // Case is folded with the current culture, as for the prefix.
            char lower = char.ToLower(ch, CultureInfo.CurrentCulture);
            return (lower >= '0' && lower <= '9')
                || (lower >= 'A' && lower <= 'Z')
                || (lower >= 'a' && lower <= 'z');
        }

        protected override bool
        FindFirstChar()
        {
            if (runtextpos > runtextbeg)
            {
                // Any later start fails ^, so scanning ends at once.
                runtextpos = runtextend;
                return false;
            }
            return true;
        }

        protected override void
        InitTrackCount()
        {
            runtrackcount = 6;
        }
    }

    internal
    class ContextNameRegexFactory7: RegexRunnerFactory
    {
        protected override RegexRunner
        CreateInstance()
        {
            return new ContextNameRegexRunner7();
        }
    }

    /// <summary>
    /// Custom Regex type always compiled into the assembly.
    /// </summary>
    public class ContextNameRegex: Regex
    {
        public
        ContextNameRegex()
        {
            pattern = "^context::(?<KEY>[a-zA-Z0-9]{1,})$";
            roptions = RegexOptions.IgnoreCase;
            internalMatchTimeout = TimeSpan.FromTicks(-10000);
            factory = new ContextNameRegexFactory7();
            capnames = new Hashtable();
            capnames.Add("0", 0);
            // KEY is group 1; capslist lists the group names in number order.
            capnames.Add("KEY", 1);
            capslist = new String[] {"0", "KEY"};
            capsize = 2;
            InitializeReferences();
        }

        public
        ContextNameRegex(TimeSpan timeout)
            : this()
        {
            ValidateMatchTimeout(timeout);
            // ValidateMatchTimeout rejects out-of-range values before the default is replaced.
            this.internalMatchTimeout = timeout;
        }
    }
}
