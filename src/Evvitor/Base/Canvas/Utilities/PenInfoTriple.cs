/*
 * Holds three PenInfo entries in a fixed array behind an indexer that never throws for a bad
 * index, with per-slot setters for color and width that ignore out-of-range indexes. Merge fills a
 * new triple from an optional array and a fallback triple, HtmlColorString writes one slot's color
 * as #RRGGBB, and SolidColor parses such strings back. ToArray and enumeration hand out the
 * internal array itself.
 */
namespace Evvitor.Base.Canvas.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    /// <summary>
    /// A triple of Pen objects.
    /// This class represents the pen settings for a shape's
    /// Normal, Highlight, and Animation 1 states.
    /// </summary>
    [Serializable]
    internal class PenInfoTriple : IEnumerable<PenInfo>
    {
        #region Fields (1)

        private PenInfo[] _penInfos = new PenInfo[3];
        #endregion Fields

        #region Constructors (2)

        internal PenInfoTriple()
            : this(
            new PenInfo(),
            new PenInfo(),
            new PenInfo())
        {
        }

        internal PenInfoTriple(
            PenInfo penInfo1,
            PenInfo penInfo2,
            PenInfo penInfo3)
        {
            _penInfos[0] = penInfo1;
            _penInfos[1] = penInfo2;
            _penInfos[2] = penInfo3;
        }

        internal PenInfoTriple(PenInfoTriple source)
            : this(source[0], source[1], source[2])
        {
        }

        #endregion Constructors

        #region Properties (1)

        /// <summary>
        /// Out-of-range reads return an unstored new PenInfo and out-of-range writes are ignored,
        /// so this[-1] never throws.
        /// </summary>
        internal PenInfo this[int index]
        {
            get
            {
                if ((index >= 0) && (index < 3))
                {
                    return _penInfos[index];
                }

                return new PenInfo();
            }

            set
            {
                if ((index >= 0) && (index < 3))
                {
                    _penInfos[index] = value;
                }
            }
        }

        #endregion Properties

        #region Methods (8)

        // Public Methods (2) 

        public IEnumerator<PenInfo> GetEnumerator()
        {
            return ((IEnumerable<PenInfo>)_penInfos).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _penInfos.GetEnumerator();
        }

        // Internal Methods (6) 

        internal string HtmlColorString(int index)
        {
            // Goes through the indexer, so an out-of-range index reads a fresh PenInfo instead of
            // throwing.
            PenInfo info = this[index];

            if (info.Color.IsEmpty)
            {
                // Uppercase NONE, whereas BrushInfoTriple.ColorToHTM writes lowercase none;
                // SolidColor lowercases its input before matching, so both read back as
                // Color.Empty.
                return "NONE";
            }
            else
            {
                // Alpha is masked off and six uppercase hex digits are written; for example ARGB
                // 0x80FF0010 becomes #FF0010, so translucency is lost.
                return string.Format("#{0:X6}", info.Color.ToArgb() & 0xFFFFFF);
            }
        }

        /// <summary>
        /// Slot by slot, prefers a non-empty base entry that exists in the array, otherwise the
        /// fallback's entry; a null base takes all three from the fallback, and with neither the
        /// slot keeps its new default.
        /// </summary>
        internal static PenInfoTriple Merge(PenInfo[] basePenInfos, PenInfoTriple fallbackPenInfos)
        {
            PenInfoTriple result = new PenInfoTriple();
            for (int i = 0; i < 3; i++)
            {
                if (basePenInfos != null && basePenInfos.Length > i && !basePenInfos[i].IsEmpty)
                {
                    result[i] = basePenInfos[i];
                }
                else if (fallbackPenInfos != null)
                {
                    result[i] = fallbackPenInfos[i];
                }
            }

            return result;
        }

        /// <summary>
        /// Does nothing for an index outside 0 to 2, like SetWidth below.
        /// </summary>
        internal void SetColor(int index, Color color)
        {
            if ((index >= 0) && (index < 3))
            {
                _penInfos[index].Color = color;
            }
        }

        internal void SetWidth(int index, float width)
        {
            if ((index >= 0) && (index < 3))
            {
                _penInfos[index].Width = width;
            }
        }

        internal static Color SolidColor(string htmlColor)
        {
            if (string.IsNullOrEmpty(htmlColor))
            {
                return Color.Empty;
            }

            if (htmlColor.ToLower().IndexOf("none") >= 0)
            {
                return Color.Empty;
            }

            // Hex pairs follow an optional #: #FF0010 gives red 255, green 0, blue 16; alpha is
            // always 255, so a color written by HtmlColorString comes back opaque.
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

            // Short form doubles each digit: f0a gives ff, 00, aa, that is 255, 0, 170.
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
        /// Returns the internal array itself, not a copy, so writes to it change this triple.
        /// </summary>
        internal PenInfo[] ToArray()
        {
            return _penInfos;
        }

        #endregion Methods
    }
}
