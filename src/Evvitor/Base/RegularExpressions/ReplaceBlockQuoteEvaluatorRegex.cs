/*
 * Matches two spaces at the start of any line. The Multiline option makes ^ hold at every line
 * start. The public Regex subclass fills in the pattern, the options and a factory. The factory
 * hands the base Regex a runner: its FindFirstChar jumps to a spot where two spaces sit side by
 * side, and its Go then confirms the line start and records the match, or unwinds its tracking
 * stack to report no match there. Match state passes between them through the inherited
 * runtextpos, runtrack and runstack fields.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceBlockQuoteEvaluatorRegexRunner35 :
    System.Text.RegularExpressions.RegexRunner
    {
        /// <summary>
        /// Tries one match at runtextpos and leaves the result in the base runner: a recorded group
        /// 0 on success, or no capture on failure.
        /// </summary>
        protected override void Go()
        {
            // Works on local copies of the inherited position and stack fields. Each exit writes
            // runtextpos back, because the caller reads the match end from it.
            var runtextitem = this;
            var runtextpos = this.runtextpos;
            var runtext = this.runtext;
            var runtrack = this.runtrack;
            var runtrackpos = this.runtrackpos;
            var runstack = this.runstack;
            var runstackpos = this.runstackpos;
            System.Int32 capturepos;
            System.Int32 textbeg = runtextbeg;
            System.Int32 textend = runtextend;
            runtextitem.CheckTimeout();
            // Seeds runtrack with the start position under code 0. Once every later entry is
            // undone, the default case restores that start and returns with no capture, which
            // signals no match here.
            runtrack[--runtrackpos] = runtextpos;
            runtrack[--runtrackpos] = 0;
            runtextitem.CheckTimeout();
            // Saves the start of group 0 on runstack, and pushes code 1 so a backtrack can drop it
            // again.
            runstack[--runstackpos] = runtextpos;
            runtrack[--runtrackpos] = 1;
            runtextitem.CheckTimeout();
            // This is ^ under Multiline: it passes at the start of the range or right after a
            // '\n'. For "a  b" tried at 1, runtext[0] is 'a', so this test fails and control drops
            // to the unwinding loop.
            if (runtextpos <= textbeg || runtext[runtextpos - 1] == '\n')
            {
                runtextitem.CheckTimeout();
                // The length test comes first so both index reads stay inside the text.
                if (textend - runtextpos >= 2 && runtext[runtextpos] == ' ' && runtext[runtextpos + 1] == ' ')
                {
                    runtextpos = runtextpos + 2;
                    runtextitem.CheckTimeout();
                    capturepos = runstack[runstackpos++];
                    // Records group 0 from the saved start to just past the two spaces. Code 2
                    // lets a backtrack undo it.
                    runtextitem.Capture(0, capturepos, runtextpos);
                    runtrack[--runtrackpos] = capturepos;
                    runtrack[--runtrackpos] = 2;
                    runtextitem.CheckTimeout();
                    this.runtextpos = runtextpos;
                    return;
                }
            }

            while (true)
            {
                // EnsureStorage may replace the stack arrays, so the locals are stored before the
                // call and all reloaded after it.
                this.runtrackpos = runtrackpos;
                this.runstackpos = runstackpos;
                runtextitem.EnsureStorage();
                runtrackpos = this.runtrackpos;
                runstackpos = this.runstackpos;
                runtrack = this.runtrack;
                runstack = this.runstack;
                switch (runtrack[runtrackpos++])
                {
                    case 1:
                        runtextitem.CheckTimeout();
                        runstackpos++;
                        break;
                    case 2:
                        runtextitem.CheckTimeout();
                        runstack[--runstackpos] = runtrack[runtrackpos++];
                        runtextitem.Uncapture();
                        break;
                    // Reached when the base code 0 entry is popped: restores the start position
                    // and returns with nothing captured.
                    default:
                        runtextitem.CheckTimeout();
                        runtextpos = runtrack[runtrackpos++];
                        runtextitem.CheckTimeout();
                        this.runtextpos = runtextpos;
                        return;
                }
            }
        }

        protected override Boolean FindFirstChar()
        {
            System.Int32 pos;
            var runtext = this.runtext;
            // Checks every other character. If pos is not a space, no pair can start at pos-1 or
            // at pos, so the scan moves on by two. For "a  b" from 0: pos 1 is a space but pos 0
            // is not, so pos becomes 2; pos 1 and 2 are both spaces, so the candidate is 1. The
            // line start is left to Go.
            pos = runtextpos + 1;
            while (pos < runtextend)
            {
                if (runtext[pos] != ' ')
                {
                    pos = pos + 2;
                }
                else if (runtext[pos - 1] != ' ')
                {
                    pos = pos + 1;
                }
                else
                {
                    runtextpos = pos - 1;
                    return true;
                }
            }

            // No pair is left, so parking at runtextend ends the scan.
            runtextpos = runtextend;
            return false;
        }

        protected override void InitTrackCount()
        {
            // Tells the base runner how much backtracking storage to set aside for this pattern.
            runtrackcount = 3;
        }
    }
    internal class ReplaceBlockQuoteEvaluatorRegexFactory35 :
    System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            // Returns a new runner with its own stacks, for the base Regex to run matches on.
            return new ReplaceBlockQuoteEvaluatorRegexRunner35();
        }
    }

    public class ReplaceBlockQuoteEvaluatorRegex :
    System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex()
        {
            // Fills the inherited fields directly. pattern and roptions are what the base class
            // reports, matching runs through factory, and capsize 1 means only group 0 exists.
            pattern = @"^  ";
            roptions = System.Text.RegularExpressions.RegexOptions.Multiline;
            internalMatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
            factory = new ReplaceBlockQuoteEvaluatorRegexFactory35();
            capsize = 1;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex(System.TimeSpan matchTimeout) : this()
        {
            // Throws for an out-of-range timeout before it replaces the infinite timeout set by
            // the chained constructor.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
