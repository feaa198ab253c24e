using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;

using System;
using System.Collections.Generic;
using System.Drawing;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Provides methods for measuring a text.
    /// </summary>
    public static class StringMeasurement
    {
        /// <summary>
        /// Measures a string in a graphical representation using that printing style of Evvitor.
        /// </summary>
        /// <param name="g">The g.</param>
        /// <param name="text">The text.</param>
        /// <param name="font">The font.</param>
        /// <returns>A measured size for the given text.</returns>
        public static SizeF MeasureString(Graphics g, string text, Font font)
        {
            return g.MeasureString(text, font, Int32.MaxValue, StringFormat.GenericTypographic);
        }

        /// <summary>
        /// Measures a string in a graphical representation using that printing style of Evvitor and optionally changes the text to fit within a max width and height, using hyphenation and ellipsis.
        /// </summary>
        /// <param name="g">The g.</param>
        /// <param name="text">The text.</param>
        /// <param name="font">The font.</param>
        /// <param name="sizeLimit">The size limit for layouting text. If no limit is defined (width or height not greater than 0), the unmodified text is measured.</param>
        /// <param name="modifiedText">The modified text.</param>
        /// <returns>
        /// A measured size for the given text.
        /// </returns>
        public static SizeF MeasureString(Graphics g, string text, Font font, SizeF sizeLimit, out string modifiedText)
        {
            modifiedText = text; //no limit = no modification
            // With no positive width and no positive height, the text is measured unchanged and
            // modifiedText equals the input.
            if (sizeLimit.IsEmpty || (sizeLimit.Width <= 0 && sizeLimit.Height <= 0))
            {
                return MeasureString(g, text, font);
            }
            if (string.IsNullOrEmpty(text))
            {
                // Null or empty text gives an empty size once any limit is set.
                return SizeF.Empty;
            }
            List<string> finalLines = new List<string>();
            // All three line-break forms are split, so mixed input comes out joined with CRLF.
            string[] textLines = text.Split(new []{ "\r\n", "\r", "\n" }, StringSplitOptions.None);
            if (sizeLimit.Width > 0)
            {
                ISpellCheckService spellCheckService = ServiceLocator.Current.GetService<ISpellCheckService>();
                foreach (string line in textLines)
                {
                    string lineRemainder = line;
                    // Whitespace-only lines are dropped entirely when wrapping by width.
                    while (!string.IsNullOrWhiteSpace(lineRemainder))
                    {
                        SizeF size = MeasureString(g, lineRemainder, font);
                        if (size.Width <= sizeLimit.Width)
                        {
                            finalLines.Add(lineRemainder);
                            lineRemainder = string.Empty;
                            continue;
                        }
                        // Takes the longest hyphenation suggestion whose first part still fits.
                        // The scan stops at the first one that does not fit, so suggestions are
                        // expected in order of growing length.
                        HyphenateResult result = spellCheckService.HyphenateParagraph(lineRemainder, null);
                        string hyphenateLine = string.Empty;
                        string hyphenateLineRemainder = lineRemainder;
                        for (int suggestionIx = 0; suggestionIx < result.SuggestionCount; suggestionIx++)
                        {
                            Tuple<string, string> tuple = result.GetSuggestion(suggestionIx);
                            SizeF testSize = MeasureString(g, tuple.Item1, font);
                            if (testSize.Width > sizeLimit.Width)
                            {
                                break;
                            }
                            hyphenateLine = tuple.Item1;
                            hyphenateLineRemainder = tuple.Item2;
                        }
                        if (!string.IsNullOrEmpty(hyphenateLine))
                        {
                            finalLines.Add(hyphenateLine);
                            // Continues only while the remainder shrinks, which guarantees the
                            // loop makes progress.
                            if (hyphenateLineRemainder.Length < lineRemainder.Length)
                            {
                                lineRemainder = hyphenateLineRemainder;
                                continue;
                            }
                            finalLines.Add(hyphenateLineRemainder); //can/should not happen
                            break;
                        }
                        int testLength = 0;
                        // Fallback to a character cut, taking the longest prefix that fits. The
                        // prefix is always shorter than the full remainder, since the full
                        // remainder was already too wide.
                        for (int testCount = 1; testCount < lineRemainder.Length; testCount++)
                        {
                            string testString = lineRemainder.Substring(0, testCount);
                            SizeF testSize = MeasureString(g, testString, font);
                            if (testSize.Width > sizeLimit.Width)
                            {
                                break;
                            }
                            testLength = testCount;
                        }
                        string sublineString = lineRemainder.Substring(0, testLength);
                        if (!string.IsNullOrEmpty(sublineString))
                        {
                            finalLines.Add(sublineString);
                            string test= lineRemainder.Substring(testLength);
                            lineRemainder = lineRemainder.Equals(test) ? string.Empty : test;
                        }
                        // If not even one character fits, the rest of the line is dropped to avoid
                        // looping forever.
                        if (testLength == 0 && string.IsNullOrEmpty(sublineString))
                        {
                            //some serious error: better end (not need to sable infinite loop)
                            lineRemainder = string.Empty;
                        }
                    }
                }
            }
            else
            {
                // With a height limit only, lines are kept unwrapped.
                finalLines.AddRange(textLines);
            }
            if (sizeLimit.Height > 0)
            {
                string testForHeight = string.Empty;
                for (int finalLineNumber = 0; finalLineNumber < finalLines.Count; finalLineNumber++)
                {
                    string line = finalLines[finalLineNumber];
                    string testForHeightAddLine = testForHeight +
                        (string.IsNullOrEmpty(testForHeight) ? "" : "\r\n") + line;
                    if (MeasureString(g, testForHeightAddLine, font).Height <= sizeLimit.Height)
                    {
                        testForHeight = testForHeightAddLine;
                        continue;
                    }
                    // Lines are cut from the first one that overflows, and "..." is appended to
                    // the last line kept. If even the first line overflows, nothing is cut.
                    if (finalLineNumber > 0)
                    {
                        //delete all other lines
                        finalLines.RemoveRange(finalLineNumber, finalLines.Count - finalLineNumber);
                        finalLines[finalLines.Count - 1] += "...";
                        break;
                    }
                }
            }
            // The result is measured again as a whole, so the returned size is that of the
            // modified text.
            modifiedText = string.Join("\r\n", finalLines.ToArray());
            return MeasureString(g, modifiedText, font);
        }

        private class Subline
        {
            internal bool MustBeFollowedBySpace = true;
            internal string Text = string.Empty;
        }
    }
}
