/*
 * Searches text for an SVG symbol's onclick, onmouseover and onmouseout handler attributes and
 * captures the quoted argument of the click handler as the Guid group. SvgLineSearchRegex sets up
 * the pattern, options, group names and factory. The regex engine gets runners from the factory.
 * Each runner's FindFirstChar skips ahead to a place where the fixed prefix can start, and Go then
 * matches the rest step by step. The Guid is matched lazily: the shortest candidate is tried first
 * and lengthened one character at a time until the remaining fixed text matches.
 */
namespace Evvitor.Base.RegularExpressions
{
    using System;
    using System.Text.RegularExpressions;
    using System.Collections;

    /// <summary>
    /// Matching engine for the <see cref="SvgLineSearchRegex" /> expression.
    /// </summary>
    internal class SvgLineSearchRegexRunner84 : System.Text.RegularExpressions.RegexRunner
    {
        private const string AnyCharClass = "\0\u0001\0\0";
        private const string WhitespaceClass = "\0\0\u0001d";

        /// <summary>
        /// Starts at the runtextpos chosen by FindFirstChar. On success it records both groups and
        /// moves runtextpos past the match. Otherwise it restores runtextpos and records no
        /// capture.
        /// </summary>
        protected override void Go()
        {
            string text = runtext;
            int start = runtextpos;
            int end = runtextend;
            int pos = start;
            CheckTimeout();
            if (MatchText(text, ref pos, end, "onclick=\"parent")
                && MatchAnyChar(text, ref pos, end)
                && MatchText(text, ref pos, end, "Symbol_Click(this,")
                && MatchWhitespace(text, ref pos, end, 1)
                && MatchText(text, ref pos, end, "'"))
            {
                int guidStart = pos;
                // This loop is the lazy .*? of the pattern, and it tries an empty Guid first. For
                // input "'ab');...", lengths 0 and 1 fail at "');" and length 2 succeeds, giving
                // Guid "ab".
                for (int guidEnd = guidStart; guidEnd <= end; guidEnd++)
                {
                    CheckTimeout();
                    int matchEnd = MatchRest(text, guidEnd, end);
                    if (matchEnd < 0)
                        continue;
                    // Group 1 is "Guid" in capnames. Group 0 spans the whole match from start to
                    // matchEnd.
                    Capture(1, guidStart, guidEnd);
                    Capture(0, start, matchEnd);
                    runtextpos = matchEnd;
                    return;
                }
            }
            runtextpos = start;
        }

        /// <summary>
        /// Takes pos by value, so each trial from Go starts fresh at its guidEnd. It returns the
        /// index just past the full match, or -1. A minimum of 0 stands for \s* in the pattern and
        /// 1 stands for \s+.
        /// </summary>
        private int MatchRest(string text, int pos, int end)
        {
            if (MatchText(text, ref pos, end, "');")
                && MatchWhitespace(text, ref pos, end, 0)
                && MatchText(text, ref pos, end, "\"")
                && MatchWhitespace(text, ref pos, end, 1)
                && MatchText(text, ref pos, end, "onmouseover=\"parent")
                && MatchAnyChar(text, ref pos, end)
                && MatchText(text, ref pos, end, "Symbol_MouseOver(this);")
                && MatchWhitespace(text, ref pos, end, 0)
                && MatchText(text, ref pos, end, "\"")
                && MatchWhitespace(text, ref pos, end, 1)
                && MatchText(text, ref pos, end, "onmouseout=\"parent")
                && MatchAnyChar(text, ref pos, end)
                && MatchText(text, ref pos, end, "Symbol_MouseOut(this);")
                && MatchWhitespace(text, ref pos, end, 0)
                && MatchText(text, ref pos, end, "\""))
            {
                return pos;
            }
            return -1;
        }

        /// <summary>
        /// The length check comes first, so indexing never reads past end. Pos advances only when
        /// every character matches, so a failed literal leaves it unchanged.
        /// </summary>
        private static bool MatchText(string text, ref int pos, int end, string literal)
        {
            if (literal.Length > end - pos)
                return false;
            for (int i = 0; i < literal.Length; i++)
            {
                if (text[pos + i] != literal[i])
                    return false;
            }
            pos += literal.Length;
            return true;
        }

        private static bool MatchAnyChar(string text, ref int pos, int end)
        {
            if (pos >= end || !RegexRunner.CharInClass(text[pos], AnyCharClass))
                return false;
            pos++;
            return true;
        }

        /// <summary>
        /// Consumes the whole whitespace run without giving any back. Every element that follows a
        /// whitespace run in the pattern starts with a non-whitespace character, so this loses no
        /// match. Pos may move even when it returns false, and callers then drop the attempt.
        /// Calling CheckTimeout every 2000 characters keeps long runs within the match timeout.
        /// </summary>
        private bool MatchWhitespace(string text, ref int pos, int end, int minimum)
        {
            int count = 0;
            while (pos < end && RegexRunner.CharInClass(text[pos], WhitespaceClass))
            {
                pos++;
                count++;
                if (count % 2000 == 0) CheckTimeout();
            }
            return count >= minimum;
        }

        /// <summary>
        /// Looks for the next start of the 15-character prefix onclick="parent. It tests the
        /// character lined up with the prefix's last letter 't', which is why pos begins 14 past
        /// runtextpos.
        /// </summary>
        protected override bool FindFirstChar()
        {
            string text = runtext;
            int end = runtextend;
            int pos = runtextpos + 14;
            while (pos < end)
            {
                char ch = text[pos];
                int shift;
                if (ch == 't')
                {
                    int i = pos;
                    // Compares the 14 characters before the 't' backwards. On success, i ends on
                    // the 'o', which becomes the candidate start.
                    if (text[--i] == 'n' && text[--i] == 'e' && text[--i] == 'r' && text[--i] == 'a' && text[--i] == 'p' && text[--i] == '"' && text[--i] == '=' && text[--i] == 'k' && text[--i] == 'c' && text[--i] == 'i' && text[--i] == 'l' && text[--i] == 'c' && text[--i] == 'n' && text[--i] == 'o')
                    {
                        runtextpos = i;
                        return true;
                    }
                    shift = 1;
                }
                else
                {
                    // Each shift moves that character under its last occurrence in the prefix. For
                    // example, 'o' appears only at index 0, so it shifts 14, and a character not
                    // in the prefix shifts the full 15. A 't' whose check failed shifts 1.
                    switch (ch)
                    {
                        case '"': shift = 6; break;
                        case '=': shift = 7; break;
                        case 'a': shift = 4; break;
                        case 'c': shift = 9; break;
                        case 'e': shift = 2; break;
                        case 'i': shift = 10; break;
                        case 'k': shift = 8; break;
                        case 'l': shift = 11; break;
                        case 'n': shift = 1; break;
                        case 'o': shift = 14; break;
                        case 'p': shift = 5; break;
                        case 'r': shift = 3; break;
                        default: shift = 15; break;
                    }
                }
                pos += shift;
            }
            // Moving runtextpos to the end tells the engine that no further candidate exists.
            runtextpos = runtextend;
            return false;
        }

        protected override void InitTrackCount() { runtrackcount = 12; }

    }

    /// <summary>
    /// Provides a factory for creation of <see cref="SvgLineSearchRegexRunner84" /> instances.
    /// </summary>
    internal class SvgLineSearchRegexFactory84 : RegexRunnerFactory
    {
        protected override RegexRunner CreateInstance() { return new SvgLineSearchRegexRunner84(); }
    }

    /// <summary>
    /// Custom <see cref="Regex"/> derived type that finds SVG symbol event handlers and captures the symbol's Guid.
    /// </summary>
    public class SvgLineSearchRegex : Regex
    {
        /// <summary>
        /// Initializes a new instance of the SvgLineSearchRegex class.
        /// </summary>
        public SvgLineSearchRegex()
        {
            // Each unescaped dot after "parent" matches one character, and Go matches it through
            // MatchAnyChar.
            this.pattern = "onclick=\"parent.Symbol_Click\\(this,\\s+'(?<Guid>.*?)'\\);\\s*\"\\s+onmouseover=\"" +
            "parent.Symbol_MouseOver\\(this\\);\\s*\"\\s+onmouseout=\"parent.Symbol_MouseOut\\(this\\);\\s" +
            "*\"";
            this.roptions = System.Text.RegularExpressions.RegexOptions.Singleline;
            // This is -1 millisecond, the value Regex uses for an infinite match timeout.
            this.internalMatchTimeout = System.TimeSpan.FromTicks(-10000L);
            this.factory = new SvgLineSearchRegexFactory84();
            this.capnames = new System.Collections.Hashtable();
            this.capnames.Add("0", 0);
            this.capnames.Add("Guid", 1);
            this.capslist = new string[] {
            "0",
            "Guid"};
            this.capsize = 2;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the SvgLineSearchRegex class with the given match timeout.
        /// </summary>
        public SvgLineSearchRegex(System.TimeSpan matchTimeout) : 
                this()
        {
            // Validation throws for an out-of-range timeout. It runs after this(), so every other
            // field is already set and only the timeout is overridden.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            this.internalMatchTimeout = matchTimeout;
        }
    }
}
