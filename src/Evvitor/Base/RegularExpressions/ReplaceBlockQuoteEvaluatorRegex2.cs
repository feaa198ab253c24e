/*
 * Matches a line made up only of spaces and tabs, with at least one of them. This is "^[ \t]+$"
 * under Multiline, so ^ holds after each '\n' and $ holds before one. FindFirstChar moves to the
 * next space or tab. Go then checks the line start, takes one required character and the rest
 * greedily, and records group 0 only if a '\n' or the end of the range follows. On failure, code 2
 * entries give back characters one at a time and retry just the $ test, until the base entry ends
 * the attempt.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceBlockQuoteEvaluatorRegex2Runner37 :
    System.Text.RegularExpressions.RegexRunner
    {
        /// <summary>
        /// Tries one match at runtextpos. It either returns with group 0 recorded, or returns with
        /// the start restored and nothing captured.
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
            // Counts characters read, so CheckTimeout runs only once every 2000 characters.
            System.Int32 checkcount = 0;
            System.Int32 available;
            System.Int32 remaining;
            System.Int32 capturepos;
            System.Int32 textbeg = runtextbeg;
            System.Int32 textend = runtextend;
            // Step 0 runs the whole attempt; step 1 resumes at the $ test after a character has
            // been given back.
            System.Int32 step = 0;
            System.Char ch;
            runtextitem.CheckTimeout();
            runtrack[--runtrackpos] = runtextpos;
            runtrack[--runtrackpos] = 0;
            runtextitem.CheckTimeout();
            runstack[--runstackpos] = runtextpos;
            runtrack[--runtrackpos] = 1;
            while (true)
            {
                var failed = false;
                if (step == 0)
                {
                    runtextitem.CheckTimeout();
                    // This is ^ under Multiline: it fails unless the position is at the range
                    // start or right after a '\n'.
                    if (runtextpos > textbeg && runtext[runtextpos - 1] != '\n')
                    {
                        failed = true;
                    }
                    else
                    {
                        runtextitem.CheckTimeout();
                        // The + needs one character: an empty remainder fails here, and so does a
                        // first character outside the class.
                        if (textend - runtextpos < 1)
                        {
                            failed = true;
                        }
                        else
                        {
                            runtextpos++;
                            ch = runtext[runtextpos - 1];
                            if (++checkcount % 2000 == 0)
                            {
                                runtextitem.CheckTimeout();
                            }

                            if (!RegexRunner.CharInClass(ch, "\0\u0004\0\t\n !"))
                            {
                                failed = true;
                            }
                            else
                            {
                                runtextitem.CheckTimeout();
                                // remaining starts at available + 1, so available - remaining is
                                // the number of extra characters taken. For "a\n  \t\nb" tried at
                                // 2, the required space is read first. The loop then takes the
                                // space and the tab and stops at the '\n' at index 5.
                                available = textend - runtextpos;
                                remaining = available + 1;
                                while (--remaining > 0)
                                {
                                    ch = runtext[runtextpos++];
                                    if (++checkcount % 2000 == 0)
                                    {
                                        runtextitem.CheckTimeout();
                                    }

                                    if (!RegexRunner.CharInClass(ch, "\0\u0004\0\t\n !"))
                                    {
                                        runtextpos--;
                                        break;
                                    }
                                }

                                // Pushes one less than the extra count, the position one back, and
                                // code 2. The required first character is never given back.
                                if (available > remaining)
                                {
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
                    // This is $ under Multiline: it passes at the end of the range or before a
                    // '\n'. In the example, runtext[5] is '\n', so group 0 spans 2 to 5.
                    if (runtextpos >= textend || runtext[runtextpos] == '\n')
                    {
                        runtextitem.CheckTimeout();
                        // Pops the saved start for group 0 and records the match; code 3 lets it
                        // be undone.
                        capturepos = runstack[runstackpos++];
                        runtextitem.Capture(0, capturepos, runtextpos);
                        runtrack[--runtrackpos] = capturepos;
                        runtrack[--runtrackpos] = 3;
                        runtextitem.CheckTimeout();
                        this.runtextpos = runtextpos;
                        return;
                    }
                }

                // Keeps popping runtrack until a code sets a resume step or the base entry
                // returns.
                step = -1;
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
                            // Gives back one extra character and retries only the $ test through
                            // step 1. For "  x" the run stops at 'x'. Each give-back leaves a
                            // space after the position, so $ keeps failing until the entries run
                            // out.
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
                            // Undoes the capture and puts its start back on runstack.
                            runstack[--runstackpos] = runtrack[runtrackpos++];
                            runtextitem.Uncapture();
                            break;
                        default:
                            // The base entry: restores the start and returns with no match at this
                            // position.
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
            // Every match begins with a space or tab, so this moves to the next one. The line
            // start is left to Go. If none remains, runtextpos ends at runtextend and the scan
            // stops.
            var runtextpos = this.runtextpos;
            var runtext = this.runtext;
            var remaining = runtextend - runtextpos;
            if (remaining > 0)
            {
                do
                {
                    remaining--;
                    if (RegexRunner.CharInClass(runtext[runtextpos++], "\0\u0004\0\t\n !"))
                    {
                        this.runtextpos = runtextpos - 1;
                        return true;
                    }
                }
                while (remaining > 0);

                this.runtextpos = runtextpos;
            }

            return false;
        }

        protected override void InitTrackCount()
        {
            runtrackcount = 4;
        }
    }
    internal class ReplaceBlockQuoteEvaluatorRegex2Factory37 :
    System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            // Returns a new runner with its own stacks.
            return new ReplaceBlockQuoteEvaluatorRegex2Runner37();
        }
    }

    public class ReplaceBlockQuoteEvaluatorRegex2 :
    System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex2()
        {
            // Fills the inherited fields directly; capsize 1 gives just group 0.
            pattern = "^[ \t]+$";
            roptions = System.Text.RegularExpressions.RegexOptions.Multiline;
            internalMatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
            factory = new ReplaceBlockQuoteEvaluatorRegex2Factory37();
            capsize = 1;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex2(System.TimeSpan matchTimeout) : this()
        {
            // Throws for an out-of-range timeout, then replaces the infinite one set by the
            // chained constructor.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
