/*
 * Matches a whole input of the form `security::name` or `security::name.member`, where a trailing
 * newline is also allowed. The match is anchored at the start and compared case-insensitively.
 * FindFirstChar allows an attempt only at runtextbeg. Go lowercases each character with the
 * current culture before testing it, and it captures the name, the member and the dotted member
 * group separately.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    internal class SecurityResourceRegexRunner74 : RegexRunner
    {
        private const string Prefix = "security::";
        private const string NameClass = "\0\u0006\00:A[a{";
        private const string MemberClass = "\0\u0008\00:A[_`a{";

        protected override void Go()
        {
            string text = runtext;
            int start = runtextpos;
            int end = runtextend;
            int pos = start;
            // Every comparison below lowercases text characters through this culture, so
            // case-insensitive results follow the current culture's rules.
            CultureInfo culture = CultureInfo.CurrentCulture;

            CheckTimeout();
            // The pattern is anchored, so any attempt past the beginning fails immediately.
            if (pos > runtextbeg)
            {
                runtextpos = start;
                return;
            }

            CheckTimeout();
            if (end - pos < Prefix.Length)
            {
                runtextpos = start;
                return;
            }
            // Each text character is lowercased and compared with the lowercase prefix, so
            // "Security::" and "SECURITY::" both pass.
            for (int i = 0; i < Prefix.Length; i++)
            {
                if (char.ToLower(text[pos + i], culture) != Prefix[i])
                {
                    runtextpos = start;
                    return;
                }
            }
            pos += Prefix.Length;

            CheckTimeout();
            int nameStart = pos;
            while (pos < end && RegexRunner.CharInClass(char.ToLower(text[pos], culture), NameClass))
                pos++;
            if (pos == nameStart)
            {
                runtextpos = start;
                return;
            }
            int nameEnd = pos;

            CheckTimeout();
            int memberGroupStart = pos;
            int memberStart = 0;
            bool hasMember = false;
            // Optional member: a '.' counts only if at least one member character follows it.
            // Otherwise pos stays on the '.', and the end check below then rejects the input.
            if (pos < end && char.ToLower(text[pos], culture) == '.')
            {
                memberStart = pos + 1;
                int memberEnd = memberStart;
                while (memberEnd < end && RegexRunner.CharInClass(char.ToLower(text[memberEnd], culture), MemberClass))
                    memberEnd++;
                if (memberEnd > memberStart)
                {
                    hasMember = true;
                    pos = memberEnd;
                }
            }

            CheckTimeout();
            // Succeeds only when pos is at runtextend or sits on a final '\n'. For
            // "security::x\n", pos stops at the newline, and group 0 ends before it.
            if (pos < end - 1 || pos < end && text[pos] != '\n')
            {
                runtextpos = start;
                return;
            }

            CheckTimeout();
            // Group 2 is the name and is always set. Group 3 is the member without its dot, and
            // group 1 is the dot plus member. Groups 1 and 3 are recorded only when a member was
            // matched.
            Capture(2, nameStart, nameEnd);
            if (hasMember)
            {
                Capture(3, memberStart, pos);
                Capture(1, memberGroupStart, pos);
            }
            Capture(0, start, pos);
            runtextpos = pos;
        }

        protected override bool FindFirstChar()
        {
            // Past the start no match is possible, so the search ends at once instead of trying
            // each later position.
            if (runtextpos > runtextbeg)
            {
                runtextpos = runtextend;
                return false;
            }
            return true;
        }

        protected override void InitTrackCount()
        {
            runtrackcount = 14;
        }

        public SecurityResourceRegexRunner74()
        {
        }
    }

    internal class SecurityResourceRegexFactory74 : RegexRunnerFactory
    {
        protected override RegexRunner CreateInstance()
        {
            return new SecurityResourceRegexRunner74();
        }
    }
}
