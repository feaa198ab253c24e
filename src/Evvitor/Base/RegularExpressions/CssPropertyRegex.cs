using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Evvitor.Base.RegularExpressions
{
    internal
    class CssPropertyRegexRunner8 : RegexRunner
    {
        protected override void
        Go()
        {
            string text = runtext;
            int start = runtextpos;
            int end = runtextend;
            int pos = start;
            CheckTimeout();

            if (!MatchLiteral(text, ref pos, end, "/*"))
            {
                return;
            }
            pos = SkipWhitespace(text, pos, end);
            if (pos >= end || text[pos] != '[')
            {
                return;
            }
            pos++;
            pos = SkipWhitespace(text, pos, end);
            // "Replace" is compared case-sensitively because no options are set.
            if (!MatchLiteral(text, ref pos, end, "Replace"))
            {
                return;
            }

            int typeStart = pos;
            while (pos < end && IsAsciiLetter(text[pos]))
            {
                pos++;
            }
            // TYPE needs at least one ASCII letter. The letter run can never include '(', so no
            // shorter run has to be tried.
            if (pos == typeStart)
            {
                return;
            }
            int typeEnd = pos;

            if (pos >= end || text[pos] != '(')
            {
                return;
            }
            pos++;

            int paramStart = pos;
            // PARAM is everything up to the first ')' and may be empty; with no ')' before end
            // there is no match.
            while (pos < end && text[pos] != ')')
            {
                pos++;
            }
            int paramEnd = pos;
            if (pos >= end)
            {
                return;
            }
            pos++;

            pos = SkipWhitespace(text, pos, end);
            if (pos >= end || text[pos] != ']')
            {
                return;
            }
            pos++;
            pos = SkipWhitespace(text, pos, end);
            if (!MatchLiteral(text, ref pos, end, "*/"))
            {
                return;
            }

            int whitespaceStart = pos;
            int whitespaceEnd = SkipWhitespace(text, pos, end);

            // Starting at whitespaceEnd gives \s* its longest run. Earlier starts put that
            // whitespace into the property name. A start on ':' is skipped because CSSPROP needs
            // at least one character.
            for (int propStart = whitespaceEnd; propStart >= whitespaceStart; propStart--)
            {
                CheckTimeout();
                if (propStart >= end || text[propStart] == ':')
                {
                    continue;
                }
                // The search is bounded by end, and the first ':' found ends the name, so the name
                // never contains ':'.
                int propEnd = text.IndexOf(':', propStart, end - propStart);
                if (propEnd < 0)
                {
                    continue;
                }
                int valueStart = propEnd + 1;
                // The value needs at least one character that is not ';' and ends at the first ';'
                // after the colon; without such a ';' the next start is tried.
                if (valueStart >= end || text[valueStart] == ';')
                {
                    continue;
                }
                int valueEnd = text.IndexOf(';', valueStart, end - valueStart);
                if (valueEnd < 0)
                {
                    continue;
                }

                Capture(1, typeStart, typeEnd);
                Capture(2, paramStart, paramEnd);
                Capture(3, propStart, propEnd);
                Capture(4, valueStart, valueEnd);
                Capture(0, start, valueEnd + 1);
                runtextpos = valueEnd + 1;
                return;
            }
        }

        private static bool
        MatchLiteral(string text, ref int pos, int end, string literal)
        {
            // Too few characters left means no match; this check also keeps the loop from reading
            // past end.
            if (end - pos < literal.Length)
            {
                return false;
            }
            for (int i = 0; i < literal.Length; i++)
            {
                if (text[pos + i] != literal[i])
                {
                    return false;
                }
            }
            pos += literal.Length;
            return true;
        }

        private static int
        SkipWhitespace(string text, int pos, int end)
        {
            while (pos < end && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
            return pos;
        }

        private static bool
        IsAsciiLetter(char ch)
        {
            return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
        }

        protected override bool
        FindFirstChar()
        {
            string runtext = this.runtext;
            int runtextend = this.runtextend;
            for (int pos = this.runtextpos; pos < runtextend - 1; pos++)
            {
                if (runtext[pos] == '/' && runtext[pos + 1] == '*')
                {
                    this.runtextpos = pos;
                    return true;
                }
            }
            this.runtextpos = runtextend;
            return false;
        }

        protected override void
        InitTrackCount()
        {
            runtrackcount = 20;
        }
    }

    internal
    class CssPropertyRegexFactory8: RegexRunnerFactory
    {
        protected override RegexRunner
        CreateInstance()
        {
            return new CssPropertyRegexRunner8();
        }
    }

    /// <summary>
    /// Custom Regex type always compiled into the assembly.
    /// </summary>
    public class CssPropertyRegex: Regex
    {
        public
        CssPropertyRegex()
        {
            pattern = "/\\*\\s*\\[\\s*Replace(?<TYPE>[a-zA-Z]+)\\((?<PARAM>[^)]*)\\)\\s*\\]\\s*\\*/\\s*(?<CSSPROP>[^:]+):(?<CSSVALUE>[^;]+);";
            roptions = RegexOptions.None;
            internalMatchTimeout = TimeSpan.FromTicks(-10000);
            factory = new CssPropertyRegexFactory8();
            capnames = new Hashtable();
            capnames.Add("PARAM", 2);
            capnames.Add("0", 0);
            capnames.Add("CSSPROP", 3);
            capnames.Add("TYPE", 1);
            capnames.Add("CSSVALUE", 4);
            // capnames maps each name to its group number, and capslist lists the names in number
            // order.
            capslist = new String[] {"0", "TYPE", "PARAM", "CSSPROP", "CSSVALUE"};
            capsize = 5;
            InitializeReferences();
        }

        public
        CssPropertyRegex(TimeSpan timeout)
            : this()
        {
            // ValidateMatchTimeout rejects out-of-range values before the default is replaced.
            ValidateMatchTimeout(timeout);
            this.internalMatchTimeout = timeout;
        }
    }
}
