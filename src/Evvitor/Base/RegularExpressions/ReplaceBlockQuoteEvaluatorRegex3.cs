/*
 * Matches the empty string at each line start: the start of the searched range and every position
 * right after a '\n'. This is "^" under Multiline. FindFirstChar accepts every position, so Go
 * alone decides. It either records a zero-length group 0 or unwinds its stack to report no match.
 * For "ab\ncd" the matches fall at 0 and 3.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceBlockQuoteEvaluatorRegex3Runner38 :
    System.Text.RegularExpressions.RegexRunner
    {
        /// <summary>
        /// Decides whether runtextpos is a line start, and records an empty match there if it is.
        /// </summary>
        protected override void Go()
        {
            var runtextitem = this;
            var runtextpos = this.runtextpos;
            var runtext = this.runtext;
            var runtrack = this.runtrack;
            var runtrackpos = this.runtrackpos;
            var runstack = this.runstack;
            var runstackpos = this.runstackpos;
            System.Int32 capturepos;
            System.Int32 textbeg = runtextbeg;
            runtextitem.CheckTimeout();
            // The base code 0 entry lets the unwinding loop restore the start and return with no
            // capture.
            runtrack[--runtrackpos] = runtextpos;
            runtrack[--runtrackpos] = 0;
            runtextitem.CheckTimeout();
            // Saves the start for group 0; code 1 drops it again when unwinding.
            runstack[--runstackpos] = runtextpos;
            runtrack[--runtrackpos] = 1;
            runtextitem.CheckTimeout();
            // Passes at the range start or after a '\n'. The capture then has equal start and end,
            // so the match is empty and runtextpos is unchanged.
            if (runtextpos <= textbeg || runtext[runtextpos - 1] == '\n')
            {
                runtextitem.CheckTimeout();
                capturepos = runstack[runstackpos++];
                runtextitem.Capture(0, capturepos, runtextpos);
                runtrack[--runtrackpos] = capturepos;
                runtrack[--runtrackpos] = 2;
                runtextitem.CheckTimeout();
                this.runtextpos = runtextpos;
                return;
            }

            // Reached only when the line-start test fails. The loop pops code 1, then the base
            // entry, and returns with nothing captured.
            while (true)
            {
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
                        // Undoes the capture and returns its start to runstack.
                        runstack[--runstackpos] = runtrack[runtrackpos++];
                        runtextitem.Uncapture();
                        break;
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
            // Every position is a candidate, so Go runs at each one without the scan moving ahead.
            return true;
        }

        protected override void InitTrackCount()
        {
            // Three entries cover the base entry, the saved start and the capture.
            runtrackcount = 3;
        }
    }
    internal class ReplaceBlockQuoteEvaluatorRegex3Factory38 :
    System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            // Returns a new runner with its own stacks.
            return new ReplaceBlockQuoteEvaluatorRegex3Runner38();
        }
    }

    public class ReplaceBlockQuoteEvaluatorRegex3 :
    System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex3()
        {
            // The pattern is zero width, so capsize 1 gives a single empty group 0.
            pattern = @"^";
            roptions = System.Text.RegularExpressions.RegexOptions.Multiline;
            internalMatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
            factory = new ReplaceBlockQuoteEvaluatorRegex3Factory38();
            capsize = 1;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex3(System.TimeSpan matchTimeout) : this()
        {
            // Throws for an invalid timeout before it replaces the infinite timeout from the
            // chained constructor.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
