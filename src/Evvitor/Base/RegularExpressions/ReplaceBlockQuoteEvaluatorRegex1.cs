/*
 * Matches, at the start of any line, optional spaces or tabs, then a '>', then at most one space
 * or tab. This is "^[ \t]*>[ \t]?" under Multiline. FindFirstChar finds the next character that
 * could open such a run, and Go tries it in steps. Step 0 checks the line start and takes the
 * leading run greedily, step 1 checks '>' and the optional character, and the last step records
 * group 0. When a step fails, Go pops runtrack entries: codes 2 and 3 each give back one character
 * of a run and resume at step 1 or step 2.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceBlockQuoteEvaluatorRegex1Runner36 :
    System.Text.RegularExpressions.RegexRunner
    {
        /// <summary>
        /// Runs the steps in a loop. After each failure it pops runtrack until an entry names a
        /// step to resume at, or until the base entry ends the attempt.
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
            // Counts characters read in the run loops, so CheckTimeout runs only once every 2000
            // characters there.
            System.Int32 checkcount = 0;
            System.Int32 available;
            System.Int32 remaining;
            System.Int32 capturepos;
            System.Int32 textbeg = runtextbeg;
            System.Int32 textend = runtextend;
            // Picks where an attempt resumes: 0 runs everything, 1 skips the leading run, and 2
            // also skips '>' and the optional character.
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
                    // start or just after a '\n'.
                    if (runtextpos > textbeg && runtext[runtextpos - 1] != '\n')
                    {
                        failed = true;
                    }
                    else
                    {
                        runtextitem.CheckTimeout();
                        // remaining starts at available + 1, so after the loop available -
                        // remaining is the count taken. For "  x" from 0, available is 4. Two
                        // spaces are taken, and 'x' breaks the loop with remaining at 2, so 2
                        // characters were consumed and runtextpos is 2.
                        available = textend - runtextpos;
                        remaining = available + 1;
                        while (--remaining > 0)
                        {
                            ch = runtext[runtextpos++];
                            if (++checkcount % 2000 == 0)
                            {
                                runtextitem.CheckTimeout();
                            }

                            // A character outside the [ \t] class ends the run, and the position
                            // steps back so that character is not consumed.
                            if (!RegexRunner.CharInClass(ch, "\0\u0004\0\t\n !"))
                            {
                                runtextpos--;
                                break;
                            }
                        }

                        // Pushes one less than the count taken, the position one character back,
                        // and code 2. For the two spaces above that is 1 and position 1. An empty
                        // run pushes nothing, since there is nothing to give back.
                        if (available > remaining)
                        {
                            runtrack[--runtrackpos] = available - remaining - 1;
                            runtrack[--runtrackpos] = runtextpos - 1;
                            runtrack[--runtrackpos] = 2;
                        }
                    }
                }

                if (!failed && step <= 1)
                {
                    runtextitem.CheckTimeout();
                    // The bounds test guards the read. A mismatch sends control to the unwinding
                    // loop, which sets the position again from runtrack.
                    if (runtextpos >= textend || runtext[runtextpos++] != '>')
                    {
                        failed = true;
                    }
                    else
                    {
                        runtextitem.CheckTimeout();
                        // Caps the optional [ \t]? at one character, so at most one is taken after
                        // '>'.
                        available = textend - runtextpos;
                        if (available >= 1)
                        {
                            available = 1;
                        }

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

                        if (available > remaining)
                        {
                            // Records that the optional character was taken, so a later failure
                            // can give it back through code 3.
                            runtrack[--runtrackpos] = available - remaining - 1;
                            runtrack[--runtrackpos] = runtextpos - 1;
                            runtrack[--runtrackpos] = 3;
                        }
                    }
                }

                if (!failed)
                {
                    runtextitem.CheckTimeout();
                    // Pops the start saved for group 0 and records the match up to the current
                    // position. Code 4 lets it be undone.
                    capturepos = runstack[runstackpos++];
                    runtextitem.Capture(0, capturepos, runtextpos);
                    runtrack[--runtrackpos] = capturepos;
                    runtrack[--runtrackpos] = 4;
                    runtextitem.CheckTimeout();
                    this.runtextpos = runtextpos;
                    return;
                }

                // A step of -1 keeps this loop popping until a code sets a resume step or the base
                // entry ends the attempt.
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
                            // Gives back one leading character: the position becomes the saved
                            // one, and the next smaller entry is pushed if any remain. For "  x":
                            // (1, 1) sets position 1 and pushes (0, 0), but step 1 finds a space
                            // there instead of '>'. Position 0 fails the same way, and then codes
                            // 1 and 0 end the attempt.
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
                            // Gives back the character after '>' and resumes at step 2, which goes
                            // straight to recording the match.
                            runtextpos = runtrack[runtrackpos++];
                            remaining = runtrack[runtrackpos++];
                            if (remaining > 0)
                            {
                                runtrack[--runtrackpos] = remaining - 1;
                                runtrack[--runtrackpos] = runtextpos - 1;
                                runtrack[--runtrackpos] = 3;
                            }

                            step = 2;
                            break;
                        case 4:
                            // Undoes the group 0 capture and puts its start back on runstack.
                            runtextitem.CheckTimeout();
                            runstack[--runstackpos] = runtrack[runtrackpos++];
                            runtextitem.Uncapture();
                            break;
                        // The base entry: restores the start position and returns with no capture.
                        default:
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
            // Because [ \t]* may be empty, a match begins with either a [ \t] character or a '>'.
            // This scan moves to the next such character; the line start is checked later in Go.
            var runtextpos = this.runtextpos;
            var runtext = this.runtext;
            var remaining = runtextend - runtextpos;
            if (remaining > 0)
            {
                do
                {
                    remaining--;
                    if (RegexRunner.CharInClass(runtext[runtextpos++], "\0\u0006\0\t\n !>?"))
                    {
                        // The index has already moved past the tested character, so the found
                        // position is one back.
                        this.runtextpos = runtextpos - 1;
                        return true;
                    }
                }
                while (remaining > 0);

                // Nothing was found, so runtextpos is left at runtextend. With no text left at
                // all, the position is not touched.
                this.runtextpos = runtextpos;
            }

            return false;
        }

        protected override void InitTrackCount()
        {
            runtrackcount = 5;
        }
    }
    internal class ReplaceBlockQuoteEvaluatorRegex1Factory36 :
    System.Text.RegularExpressions.RegexRunnerFactory
    {
        /// <summary>
        /// Gives the base Regex a fresh runner for this pattern.
        /// </summary>
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            return new ReplaceBlockQuoteEvaluatorRegex1Runner36();
        }
    }

    public class ReplaceBlockQuoteEvaluatorRegex1 :
    System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex1()
        {
            // pattern and roptions are what the base class reports; capsize 1 means group 0 is the
            // only group.
            pattern = "^[ \t]*>[ \t]?";
            roptions = System.Text.RegularExpressions.RegexOptions.Multiline;
            internalMatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
            factory = new ReplaceBlockQuoteEvaluatorRegex1Factory36();
            capsize = 1;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex1(System.TimeSpan matchTimeout) : this()
        {
            // Throws for an invalid timeout, then replaces the infinite timeout set by the
            // parameterless constructor.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
