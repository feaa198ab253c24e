/*
 * Checks that the whole input is Base64 text by coding the anchored pattern set in
 * Base64ValidatorRegex directly. The runner first counts complete four-character groups greedily.
 * Then, starting from the largest count and stepping down, it looks for an optional padded tail
 * (three characters plus '=' or two plus '==') followed by the end of the text. Because of the
 * leading ^, FindFirstChar and Go both refuse any attempt that does not start at the beginning. On
 * success group 1 holds one capture per full group, group 2 holds the padded tail and group 0
 * holds the whole span.
 */
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    internal
    class Base64ValidatorRegexRunner6 : RegexRunner
    {
        protected override void
        Go()
        {
            string text = runtext;
            int start = runtextpos;
            int end = runtextend;
            CheckTimeout();

            // The pattern begins with ^, so only an attempt at the start of the text can match.
            if (start > runtextbeg)
            {
                return;
            }

            int groupCount = 0;
            // The length test comes first so the character check never reads past end.
            while (end - (start + groupCount * 4) >= 4 && AreBase64Chars(text, start + groupCount * 4, 4))
            {
                groupCount++;
            }

            // Example: for "QQ==" no full group is counted, because '=' is not a Base64 character.
            // Count 0 then tries pos 0, where the two-characters-plus-'==' tail matches and
            // tailEnd becomes 4.
            for (int count = groupCount; count >= 0; count--)
            {
                CheckTimeout();
                int pos = start + count * 4;
                int tailEnd = pos;

                if (end - pos >= 4 && AreBase64Chars(text, pos, 3) && text[pos + 3] == '=' && IsAtEnd(text, pos + 4, end))
                {
                    tailEnd = pos + 4;
                }
                else if (end - pos >= 4 && AreBase64Chars(text, pos, 2) && text[pos + 2] == '=' && text[pos + 3] == '=' && IsAtEnd(text, pos + 4, end))
                {
                    tailEnd = pos + 4;
                }
                else if (!IsAtEnd(text, pos, end))
                {
                    continue;
                }

                // Each complete group before pos is added to group 1 separately, so the repeated
                // group records one capture per four characters.
                for (int i = 0; i < count; i++)
                {
                    Capture(1, start + i * 4, start + i * 4 + 4);
                }
                if (tailEnd != pos)
                {
                    Capture(2, pos, tailEnd);
                }
                Capture(0, start, tailEnd);
                runtextpos = tailEnd;
                return;
            }
        }

        private static bool
        AreBase64Chars(string text, int pos, int length)
        {
            for (int i = 0; i < length; i++)
            {
                if (!IsBase64Char(text[pos + i]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool
        IsBase64Char(char ch)
        {
            return ch == '+' || ch == '/'
                || (ch >= '0' && ch <= '9')
                || (ch >= 'A' && ch <= 'Z')
                || (ch >= 'a' && ch <= 'z');
        }

        /// <summary>
        /// Mirrors $ without Multiline: true at end, or one position before end when that last
        /// character is '\n'. For "QUJD\n" with one group, pos 4 and end 5 pass, giving the match
        /// [0,4).
        /// </summary>
        private static bool
        IsAtEnd(string text, int pos, int end)
        {
            return pos >= end - 1 && (pos >= end || text[pos] == '\n');
        }

        protected override bool
        FindFirstChar()
        {
            // A later start can never satisfy ^, so the scan jumps to the end and reports no
            // candidate.
            if (runtextpos > runtextbeg)
            {
                runtextpos = runtextend;
                return false;
            }
            return true;
        }

        protected override void
        InitTrackCount()
        {
            runtrackcount = 14;
        }
    }

    internal
    class Base64ValidatorRegexFactory6: RegexRunnerFactory
    {
        protected override RegexRunner
        CreateInstance()
        {
            return new Base64ValidatorRegexRunner6();
        }
    }

    /// <summary>
    /// Custom Regex type always compiled into the assembly.
    /// </summary>
    public class Base64ValidatorRegex: Regex
    {
        public
        Base64ValidatorRegex()
        {
            pattern = "^([0-9a-zA-Z\\+\\/]{4})*([0-9a-zA-Z\\+\\/]{3}=|[0-9a-zA-Z\\+\\/]{2}==)?$";
            roptions = RegexOptions.None;
            internalMatchTimeout = TimeSpan.FromTicks(-10000);
            factory = new Base64ValidatorRegexFactory6();
            // Groups 1 and 2 have no names, so no name table is set; capsize also counts group 0.
            capsize = 3;
            InitializeReferences();
        }

        public
        Base64ValidatorRegex(TimeSpan timeout)
            : this()
        {
            ValidateMatchTimeout(timeout);
            this.internalMatchTimeout = timeout;
        }
    }
}
