/*
 * Keeps exactly three BrushInfo entries in a fixed-size array behind a bounds-checked indexer that
 * never throws for a bad index. Merge builds a new triple slot by slot from an optional array and
 * a fallback triple, while the static SolidColor and ColorToHTM convert between colors and
 * HTML-style strings. Enumeration and ToArray expose the internal array itself, so changes made
 * through either show up in the indexer.
 */
namespace Evvitor.Base.Canvas.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    /// <summary>
    /// Represents the brush setting for state graphic component 
    /// </summary>
    /// <remarks>Corresponds to the Normal, Highlight and Animation 1 states</remarks>
    [Serializable]
    internal class BrushInfoTriple : IEnumerable<BrushInfo>
    {
        #region Fields (1)

        /// <summary>
        /// Length is fixed at 3, and every index check in the class tests against the literal 3
        /// rather than this length.
        /// </summary>
        private BrushInfo[] _brushInfos = new BrushInfo[3];

        #endregion Fields

        #region Constructors (2)

        internal BrushInfoTriple()
            : this(
            new BrushInfo(),
            new BrushInfo(),
            new BrushInfo())
        {
        }

        internal BrushInfoTriple(
            BrushInfo brushInfo1,
            BrushInfo brushInfo2,
            BrushInfo brushInfo3)
        {
            _brushInfos[0] = brushInfo1;
            _brushInfos[1] = brushInfo2;
            _brushInfos[2] = brushInfo3;
        }

        internal BrushInfoTriple(BrushInfoTriple source)
            : this(source[0], source[1], source[2])
        {
        }

        #endregion Constructors

        #region Properties (1)

        /// <summary>
        /// Out-of-range reads return a new default BrushInfo that is not stored, and out-of-range
        /// writes are dropped silently; for example this[3] = x leaves the triple unchanged.
        /// </summary>
        internal BrushInfo this[int index]
        {
            get
            {
                if ((index >= 0) && (index < 3))
                {
                    return _brushInfos[index];
                }

                return new BrushInfo();
            }

            set
            {
                if ((index >= 0) && (index < 3))
                {
                    _brushInfos[index] = value;
                }
            }
        }

        #endregion Properties

        #region Methods (8)

        // Public Methods (2) 

        public IEnumerator<BrushInfo> GetEnumerator()
        {
            return ((IEnumerable<BrushInfo>)_brushInfos).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _brushInfos.GetEnumerator();
        }

        // Internal Methods (6) 

        internal static string ColorToHTM(System.Drawing.Color color)
        {
            // Compares by ARGB value rather than with ==, so any color whose channels equal
            // Transparent's is also written as none, whatever its name.
            if (color == System.Drawing.Color.Empty || color.ToArgb() == System.Drawing.Color.Transparent.ToArgb())
            { 
                return "none";
            }

            return GraphicUtility.ToHtml(color);
        }

        /// <summary>
        /// For each slot, uses the base entry when the array is long enough and that entry is not
        /// IsEmpty, otherwise the fallback's entry; with neither, the slot keeps the default from
        /// new BrushInfoTriple(). Example: a one-element, non-empty base plus a fallback gives slot
        /// 0 from the base and slots 1 and 2 from the fallback.
        /// </summary>
        internal static BrushInfoTriple Merge(BrushInfo[] baseBrushInfos, BrushInfoTriple fallbackBrushInfos)
        {
            BrushInfoTriple result = new BrushInfoTriple();
            for (int i = 0; i < 3; i++)
            {
                if (baseBrushInfos != null && baseBrushInfos.Length > i && !baseBrushInfos[i].IsEmpty)
                {
                    result[i] = baseBrushInfos[i];
                }
                else if (fallbackBrushInfos != null)
                {
                    result[i] = fallbackBrushInfos[i];
                }
            }

            return result;
        }

        internal void SetSolidColor(int index, Color color)
        {
            if (index >= 0 && index < 3)
            {
                _brushInfos[index].Color = color;
            }
        }

        internal static Color SolidColor(string htmlColor)
        {
            if (string.IsNullOrEmpty(htmlColor))
            {
                return Color.Empty;
            }

            // Any string containing none in any letter case, such as the NONE written by
            // PenInfoTriple.HtmlColorString, gives Color.Empty.
            if (htmlColor.ToLower().IndexOf("none") >= 0)
            {
                return Color.Empty;
            }

            // Six or more characters: one leading # is dropped and the first three hex pairs are
            // read, so #1A2B3C gives red 26, green 43, blue 60 with alpha 255; non-hex digits make
            // Convert.ToInt32 throw.
            if (htmlColor.Length >= 6)
            {
                if (htmlColor.Substring(0, 1) == "#")
                {
                    htmlColor = htmlColor.Substring(1);
                }

                return Color.FromArgb(
                    255,
                    Convert.ToInt32(htmlColor.Substring(0, 2), 16),
                    Convert.ToInt32(htmlColor.Substring(2, 2), 16),
                    Convert.ToInt32(htmlColor.Substring(4, 2), 16));
            }

            // Three to five characters: each hex digit is doubled, so #abc reads as aa, bb, cc,
            // giving 170, 187, 204.
            if (htmlColor.Length >= 3)
            {
                if (htmlColor.Substring(0, 1) == "#")
                {
                    htmlColor = htmlColor.Substring(1);
                }

                return Color.FromArgb(
                    255,
                    Convert.ToInt32(htmlColor.Substring(0, 1) + htmlColor.Substring(0, 1), 16),
                    Convert.ToInt32(htmlColor.Substring(1, 1) + htmlColor.Substring(1, 1), 16),
                    Convert.ToInt32(htmlColor.Substring(2, 1) + htmlColor.Substring(2, 1), 16));
            }

            return Color.Empty;
        }

        /// <summary>
        /// Returns the internal array itself, not a copy, so writing to it changes this triple.
        /// </summary>
        internal BrushInfo[] ToArray()
        {
            return _brushInfos;
        }

        #endregion Methods
    }
}
