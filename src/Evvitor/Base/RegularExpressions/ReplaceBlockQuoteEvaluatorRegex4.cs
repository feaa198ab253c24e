/*
 * Finds a "<pre>" element together with the whitespace before it, and records that span as both
 * group 0 and group 1. This is "(\s*<pre>.+?</pre>)" under Singleline, so '.' also crosses line
 * breaks. FindFirstChar moves to a character that can open a match, and Go then runs the steps.
 * Step 0 takes whitespace greedily, step 1 checks "<pre>" and the first body character, and step 2
 * looks for "</pre>". The body is lazy: each failed "</pre>" test pops code 3, which adds one more
 * character and retries step 2, so the shortest body that ends at a "</pre>" wins.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
namespace Evvitor.Base.RegularExpressions
{
    internal class ReplaceBlockQuoteEvaluatorRegex4Runner39 :
    System.Text.RegularExpressions.RegexRunner
    {
        /// <summary>
        /// Tries one match at runtextpos. It returns with both groups recorded, or with the start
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
            // Step 0 runs everything. Step 1 resumes at "<pre>" after whitespace has been given
            // back. Step 2 resumes at "</pre>" after the body has grown.
            System.Int32 step = 0;
            System.Char ch;
            runtextitem.CheckTimeout();
            // The base code 0 entry lets the unwinding loop restore the start and return with no
            // capture.
            runtrack[--runtrackpos] = runtextpos;
            runtrack[--runtrackpos] = 0;
            runtextitem.CheckTimeout();
            // Two starts are saved, one for each group. Group 1's start sits on top and is popped
            // first when the groups are recorded.
            runstack[--runstackpos] = runtextpos;
            runtrack[--runtrackpos] = 1;
            runtextitem.CheckTimeout();
            runstack[--runstackpos] = runtextpos;
            runtrack[--runtrackpos] = 1;
            while (true)
            {
                var failed = false;
                if (step == 0)
                {
                    runtextitem.CheckTimeout();
                    // remaining starts at available + 1, so available - remaining counts the
                    // whitespace taken by \s*. For "  <pre>a</pre>" from 0, two spaces are taken
                    // and the position stops at the '<' at index 2.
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

                    // Pushes one less than the count, the position one back, and code 2, so
                    // whitespace can be given back one character at a time. An empty run pushes
                    // nothing.
                    if (available > remaining)
                    {
                        runtrack[--runtrackpos] = available - remaining - 1;
                        runtrack[--runtrackpos] = runtextpos - 1;
                        runtrack[--runtrackpos] = 2;
                    }
                }

                if (step <= 1)
                {
                    runtextitem.CheckTimeout();
                    // The length test keeps all five reads inside the text.
                    if (textend - runtextpos < 5 ||
                        runtext[runtextpos] != '<' ||
                        runtext[runtextpos + 1] != 'p' ||
                        runtext[runtextpos + 2] != 'r' ||
                        runtext[runtextpos + 3] != 'e' ||
                        runtext[runtextpos + 4] != '>')
                    {
                        failed = true;
                    }
                    else
                    {
                        runtextpos = runtextpos + 5;
                        runtextitem.CheckTimeout();
                        // .+? needs at least one character, so "<pre>" at the very end of the text
                        // fails here.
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

                            // Tests the first body character against the class for '.'.
                            if (!RegexRunner.CharInClass(ch, "\0\u0001\0\0"))
                            {
                                failed = true;
                            }
                            else
                            {
                                runtextitem.CheckTimeout();
                                // remaining counts the characters the lazy body may still add.
                                // They are not taken now; they are pushed with the position under
                                // code 3. For "<pre>ab</pre>" the body starts with 'a', 7
                                // characters follow it, and the entry holds 6 and position 6.
                                remaining = textend - runtextpos;
                                if (remaining > 0)
                                {
                                    runtrack[--runtrackpos] = remaining - 1;
                                    runtrack[--runtrackpos] = runtextpos;
                                    runtrack[--runtrackpos] = 3;
                                }
                            }
                        }
                    }
                }

                if (!failed)
                {
                    runtextitem.CheckTimeout();
                    // Tests for "</pre>" right after the current body. In "<pre>ab</pre>" this
                    // fails at 'b' the first time.
                    if (textend - runtextpos >= 6 &&
                        runtext[runtextpos] == '<' &&
                        runtext[runtextpos + 1] == '/' &&
                        runtext[runtextpos + 2] == 'p' &&
                        runtext[runtextpos + 3] == 'r' &&
                        runtext[runtextpos + 4] == 'e' &&
                        runtext[runtextpos + 5] == '>')
                    {
                        runtextpos = runtextpos + 6;
                        runtextitem.CheckTimeout();
                        // Records group 1 from the top runstack entry, then group 0 from the one
                        // beneath. Both begin at the same start and end here, and each gets a code
                        // 4 entry to undo it.
                        capturepos = runstack[runstackpos++];
                        runtextitem.Capture(1, capturepos, runtextpos);
                        runtrack[--runtrackpos] = capturepos;
                        runtrack[--runtrackpos] = 4;
                        runtextitem.CheckTimeout();
                        capturepos = runstack[runstackpos++];
                        runtextitem.Capture(0, capturepos, runtextpos);
                        runtrack[--runtrackpos] = capturepos;
                        runtrack[--runtrackpos] = 4;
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
                            // Gives back one whitespace character and resumes at step 1, so
                            // "<pre>" is tested from there.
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
                            // Grows the lazy body by one: it reads the character at the saved
                            // position and drops the entry if that character fails the '.' class.
                            // Otherwise it pushes a new entry with one fewer remaining, if any
                            // remain, and retries "</pre>" via step 2. In "<pre>ab</pre>" this
                            // takes 'b', moves to 7, and "</pre>" then matches, so the match ends
                            // at 13.
                            runtextpos = runtrack[runtrackpos++];
                            remaining = runtrack[runtrackpos++];
                            if (!RegexRunner.CharInClass(runtext[runtextpos++], "\0\u0001\0\0"))
                            {
                                break;
                            }

                            if (remaining > 0)
                            {
                                runtrack[--runtrackpos] = remaining - 1;
                                runtrack[--runtrackpos] = runtextpos;
                                runtrack[--runtrackpos] = 3;
                            }

                            step = 2;
                            break;
                        case 4:
                            runtextitem.CheckTimeout();
                            // Undoes one capture and puts its start back on runstack; this runs
                            // once for each group.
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
            // Because \s* may be empty, a match begins with either a \s character or a '<'. This
            // moves to the next such character, or ends the scan at runtextend.
            var runtextpos = this.runtextpos;
            var runtext = this.runtext;
            var remaining = runtextend - runtextpos;
            if (remaining > 0)
            {
                do
                {
                    remaining--;
                    if (RegexRunner.CharInClass(runtext[runtextpos++], "\0\u0002\u0001<=d"))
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
            // Seven entries cover the base entry, two group starts, the two resumable loops and
            // the two captures.
            runtrackcount = 7;
        }
    }
    internal class ReplaceBlockQuoteEvaluatorRegex4Factory39 :
    System.Text.RegularExpressions.RegexRunnerFactory
    {
        protected override System.Text.RegularExpressions.RegexRunner CreateInstance()
        {
            // Returns a new runner with its own stacks.
            return new ReplaceBlockQuoteEvaluatorRegex4Runner39();
        }
    }

    public class ReplaceBlockQuoteEvaluatorRegex4 :
    System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex4()
        {
            // capsize 2 makes room for group 0 and for the parenthesised group 1.
            pattern = @"(\s*<pre>.+?</pre>)";
            roptions = System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace;
            internalMatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout;
            factory = new ReplaceBlockQuoteEvaluatorRegex4Factory39();
            capsize = 2;
            InitializeReferences();
        }

        /// <summary>
        /// Initializes a new instance of the Regex class.
        /// </summary>
        public ReplaceBlockQuoteEvaluatorRegex4(System.TimeSpan matchTimeout) : this()
        {
            // Throws for an out-of-range timeout, then replaces the infinite timeout from the
            // chained constructor.
            System.Text.RegularExpressions.Regex.ValidateMatchTimeout(matchTimeout);
            internalMatchTimeout = matchTimeout;
        }
    }
}
