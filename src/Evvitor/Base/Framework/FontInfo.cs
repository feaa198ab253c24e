using System;
using System.Drawing;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// The persisted form of a font: its colour and its LOGFONT description. The default value is
    /// the empty font (no LogFont); new FontInfo() has an empty LogFont to fill.
    /// </summary>
    [Serializable]
    public struct FontInfo
    {
        /// <summary>
        /// The resolution that LogFont heights in pixels refer to.
        /// </summary>
        private const float PixelsPerInch = 96f;

        private const int BoldWeight = 700;

        public FontInfo()
        {
            Color = Color.Empty;
            LogFont = new LogFont();
        }

        public static FontInfo Empty => default(FontInfo);

        public Color Color { get; set; }

        public LogFont LogFont { get; set; }

        public bool IsEmpty => LogFont == null;

        /// <summary>
        /// A new System.Drawing font from the LogFont: the face name, the size from the height in
        /// pixels, and bold, italic, underline and strike-out.
        /// </summary>
        public Font ToFont()
        {
            if (LogFont == null)
            {
                throw new InvalidOperationException("An empty FontInfo has no font.");
            }

            var style = FontStyle.Regular;
            if (LogFont.Weight >= BoldWeight)
            {
                style |= FontStyle.Bold;
            }
            if (LogFont.Italic != 0)
            {
                style |= FontStyle.Italic;
            }
            if (LogFont.Underline != 0)
            {
                style |= FontStyle.Underline;
            }
            if (LogFont.StrikeOut != 0)
            {
                style |= FontStyle.Strikeout;
            }

            var points = Math.Abs(LogFont.Height) * 72f / PixelsPerInch;
            return new Font(string.IsNullOrEmpty(LogFont.FaceName) ? FontFamily.GenericSansSerif.Name : LogFont.FaceName,
                            points > 0f ? points : 8f, style, GraphicsUnit.Point, LogFont.CharSet);
        }

        /// <summary>
        /// The FontInfo of a System.Drawing font; the colour stays empty.
        /// </summary>
        public static FontInfo FromFont(Font font)
        {
            if (font == null)
            {
                return Empty;
            }

            return new FontInfo
            {
                Color = Color.Empty,
                LogFont = new LogFont
                {
                    Height = -(int)Math.Round(font.SizeInPoints * PixelsPerInch / 72f),
                    Weight = font.Bold ? BoldWeight : 400,
                    Italic = font.Italic ? (byte)1 : (byte)0,
                    Underline = font.Underline ? (byte)1 : (byte)0,
                    StrikeOut = font.Strikeout ? (byte)1 : (byte)0,
                    CharSet = font.GdiCharSet,
                    FaceName = font.Name
                }
            };
        }
    }
}
