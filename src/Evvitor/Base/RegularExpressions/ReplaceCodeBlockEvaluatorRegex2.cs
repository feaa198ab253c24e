/*
 * Matches the run of whitespace that ends the text. This is "\s+\z": one or more \s characters
 * with nothing after them, not even a final '\n'. FindFirstChar moves to the next \s character. Go
 * takes one such character, takes the rest greedily, and records group 0 only when the run reaches
 * runtextend. A run that other text breaks fails, and the search goes on from later positions. For
 * "ab \n x  " the run at 2 stops at 'x', so the match found is 6 to 8.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceCodeBlockEvaluatorRegex2Runner41 :
    System.Text.RegularExpressions.RegexRunner
    {
        /// <summary>
        /// Tries one match at runtextpos. It returns with group 0 recorded, or with the start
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
            // Counts characters read, so CheckTimeout runs only once every 2000 characters.
            System.Int32 checkcount = 0;
            System.Int32 available;
            System.Int32 remaining;
            System.Int32 capturepos;
            System.Int32 textend = runtextend;
            // Step 0 runs everything; step 1 resumes at the \z test after a character has been
            // given back.
            System.Int32 step = 0;
            System.Char ch;
            runtextitem.CheckTimeout();
            // The base code 0 entry lets the unwinding loop restore the start and return with no
            // capture.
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
                    // The + needs one character: an empty remainder fails here, and so does a
                    // first character outside the \s class.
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

                        if (!RegexRunner.CharInClass(ch, "\0\0\u0001d"))
                        {
                            failed = true;
                        }
                        else
                        {
                            runtextitem.CheckTimeout();
                            // remaining starts at available + 1, so available - remaining counts
                            // the extra whitespace taken. For "ab \n x  " tried at 2, the space is
                            // required, the '\n' and the next space are taken, and 'x' stops the
                            // loop at 5.
                            available = textend - runtextpos;
                            remaining = available + 1;
                            while (--remaining > 0)
                            {
                                ch = runtext[runtextpos++];
                                if (++checkcount % 2000 == 0)
                                {
                                    runtextitem.CheckTimeout();
                                }

                                if (!RegexRunner.CharInClass(ch, "\0\0\u0001d"))
                                {
                                    runtextpos--;
                                    break;
                                }
                            }

                            if (available > remaining)
                            {
                                // Pushes one less than the extra count, the position one back, and
                                // code 2. The required first character is never given back.
                                runtrack[--runtrackpos] = available - remaining - 1;
                                runtrack[--runtrackpos] = runtextpos - 1;
                                runtrack[--runtrackpos] = 2;
                            }
                        }
                    }
                }

                if (!failed)
                {
                    runtextitem.CheckTimeout();
                    // This is \z: only the very end of the range passes. A trailing '\n' is
                    // consumed by \s rather than allowed after the match.
                    if (runtextpos >= textend)
                    {
                        runtextitem.CheckTimeout();
                        // Pops the saved start and records group 0 through the end of the text;
                        // code 3 lets it be undone.
                        capturepos = runstack[runstackpos++];
                        runtextitem.Capture(0, capturepos, runtextpos);
                        runtrack[--runtrackpos] = capturepos;
                        runtrack[--runtrackpos] = 3;
                        runtextitem.CheckTimeout();
                        this.runtextpos = runtextpos;
                        return;
                    }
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
                            // Gives back one character and retries only the \z test via step 1.
                            // The run got here only by stopping short of runtextend, and a shorter
                            // run ends farther from it. So these retries fail, and the attempt
                            // ends at the base entry.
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
            // Every match begins with a \s character, so this moves to the next one. If none
            // remains, runtextpos ends at runtextend and the scan stops.
            var runtextpos = this.runtextpos;
            var runtext = this.runtext;
            var remaining = runtextend - runtextpos;
            if (remaining > 0)
            {
                do
                {
                    remaining--;
                    if (RegexRunner.CharInClass(runtext[runtextpos++], "\0\0\u0001d"))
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
            // Four entries cover the base entry, the saved start, the run and the capture.
            runtrackcount = 4;
        }
    }
    internal class ReplaceCodeBlockEvaluatorRegex2Factory41 :
    System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            // Returns a new runner with its own stacks.
            return new ReplaceCodeBlockEvaluatorRegex2Runner41();
        }
    }

    public class ReplaceCodeBlockEvaluatorRegex2 :
    System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceCodeBlockEvaluatorRegex2()
        {
            // Uses no options. \z is unaffected by Multiline in any case and holds only at the end
            // of the range.
            pattern = @"\s+\z";
            roptions = System.Text.RegularExpressions.RegexOptions.None;
            internalMatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
            factory = new ReplaceCodeBlockEvaluatorRegex2Factory41();
            capsize = 1;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceCodeBlockEvaluatorRegex2(System.TimeSpan matchTimeout) : this()
        {
            // Throws for an out-of-range timeout, then replaces the infinite timeout from the
            // chained constructor.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
