/*
 * Matches one or more '\n' characters at the very start of the searched range. With no Multiline
 * option, ^ means only the range start. FindFirstChar lets through only that first position. Go
 * checks for at least one '\n', takes the rest greedily and records group 0. For "\n\n\nabc" the
 * match spans 0 to 3; for "abc" or an empty string there is no match.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceCodeBlockEvaluatorRegex1Runner40 :
    System.Text.RegularExpressions.RegexRunner
    {
        /// <summary>
        /// Tries the single candidate position. It returns with group 0 recorded, or with the start
        /// restored and nothing captured.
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
            System.Int32 available;
            System.Int32 remaining;
            System.Int32 capturepos;
            System.Int32 textbeg = runtextbeg;
            System.Int32 textend = runtextend;
            // Step 0 runs everything; step 1 goes straight to recording the match.
            System.Int32 step = 0;
            runtextitem.CheckTimeout();
            // The base code 0 entry lets the unwinding loop restore the start and return with no
            // capture.
            runtrack[--runtrackpos] = runtextpos;
            runtrack[--runtrackpos] = 0;
            runtextitem.CheckTimeout();
            // Saves the start for group 0; code 1 drops it when unwinding.
            runstack[--runstackpos] = runtextpos;
            runtrack[--runtrackpos] = 1;
            while (true)
            {
                var failed = false;
                if (step == 0)
                {
                    runtextitem.CheckTimeout();
                    // This is ^ without Multiline: any position past runtextbeg fails at once,
                    // even right after a '\n'.
                    if (runtextpos > textbeg)
                    {
                        failed = true;
                    }
                    else
                    {
                        runtextitem.CheckTimeout();
                        // One '\n' is required, so an empty range fails here.
                        if (textend - runtextpos < 1)
                        {
                            failed = true;
                        }
                        else
                        {
                            runtextpos++;
                            if (runtext[runtextpos - 1] != '\n')
                            {
                                failed = true;
                            }
                            else
                            {
                                runtextitem.CheckTimeout();
                                // remaining starts at available + 1, so available - remaining
                                // counts the extra '\n' characters taken. For "\n\n\nabc" the
                                // first '\n' is required, two more are taken, and 'a' stops the
                                // loop at 3.
                                available = textend - runtextpos;
                                remaining = available + 1;
                                while (--remaining > 0)
                                {
                                    if (runtext[runtextpos++] != '\n')
                                    {
                                        runtextpos--;
                                        break;
                                    }
                                }

                                if (available > remaining)
                                {
                                    // Pushes one less than the extra count, the position one back,
                                    // and code 2, so the run can be shortened a character at a
                                    // time.
                                    runtrack[--runtrackpos] = available - remaining - 1;
                                    runtrack[--runtrackpos] = runtextpos - 1;
                                    runtrack[--runtrackpos] = 2;
                                }
                            }
                        }
                    }
                }

                if (!failed)
                {
                    runtextitem.CheckTimeout();
                    // Pops the saved start and records group 0 up to the end of the run; code 3
                    // lets it be undone.
                    capturepos = runstack[runstackpos++];
                    runtextitem.Capture(0, capturepos, runtextpos);
                    runtrack[--runtrackpos] = capturepos;
                    runtrack[--runtrackpos] = 3;
                    runtextitem.CheckTimeout();
                    this.runtextpos = runtextpos;
                    return;
                }

                step = -1;
                // Keeps popping runtrack until a code sets a resume step or the base entry
                // returns.
                while (step < 0)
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
                            // Gives back one extra '\n' and resumes at step 1, which records the
                            // shorter run.
                            runtextpos = runtrack[runtrackpos++];
                            remaining = runtrack[runtrackpos++];
                            if (remaining > 0)
                            {
                                runtrack[--runtrackpos] = remaining - 1;
                                runtrack[--runtrackpos] = runtextpos - 1;
                                runtrack[--runtrackpos] = 2;
                            }

                            step = 1;
                            break;
                        case 3:
                            runtextitem.CheckTimeout();
                            // Undoes the capture and returns its start to runstack.
                            runstack[--runstackpos] = runtrack[runtrackpos++];
                            runtextitem.Uncapture();
                            break;
                        default:
                            // The base entry: restores the start and returns with no match.
                            runtextitem.CheckTimeout();
                            runtextpos = runtrack[runtrackpos++];
                            runtextitem.CheckTimeout();
                            this.runtextpos = runtextpos;
                            return;
                    }
                }
            }
        }

        protected override Boolean FindFirstChar()
        {
            var runtextpos = this.runtextpos;
            // Past the range start no match can exist. Moving runtextpos to runtextend and
            // returning false stops the scan; at the start, Go is tried.
            if (runtextpos > runtextbeg)
            {
                this.runtextpos = runtextend;
                return false;
            }

            return true;
        }

        protected override void InitTrackCount()
        {
            // Four entries cover the base entry, the saved start, the run and the capture.
            runtrackcount = 4;
        }
    }
    internal class ReplaceCodeBlockEvaluatorRegex1Factory40 :
    System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            // Returns a new runner with its own stacks.
            return new ReplaceCodeBlockEvaluatorRegex1Runner40();
        }
    }

    public class ReplaceCodeBlockEvaluatorRegex1 :
    System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceCodeBlockEvaluatorRegex1()
        {
            // Uses no options, so ^ anchors only at the start of the range and never after a '\n'.
            pattern = "^\n+";
            roptions = System.Text.RegularExpressions.RegexOptions.None;
            internalMatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
            factory = new ReplaceCodeBlockEvaluatorRegex1Factory40();
            capsize = 1;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceCodeBlockEvaluatorRegex1(System.TimeSpan matchTimeout) : this()
        {
            // Throws for an invalid timeout before it replaces the infinite one set by the chained
            // constructor.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
