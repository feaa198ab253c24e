/*
 * Represents one flat XML row for one culture's font in a font style. Each scalar attribute reads
 * or writes a single field of the wrapped FontInfo's LogFont, plus its color and the culture's
 * LCID. The three-argument constructor is used when rows are built from a style. The parameterless
 * one starts at the invariant culture with no owning style.
 */
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkFontStyleData
    {
        private CultureInfo _culture;
        private FontInfo _font;
        private BulkFontStyle _fontStyle;


        public BulkFontStyleData()
        {
            // The invariant culture gives Lcid a value to return before the Lcid attribute is read
            // in.
            _culture = CultureInfo.InvariantCulture;
        }

        public BulkFontStyleData(BulkFontStyle fontStyle, CultureInfo culture, FontInfo font)
        {
            _fontStyle = fontStyle;
            _culture = culture;
            _font = font;
        }

        [XmlAttribute]
        public byte CharSet
        {
            get => _font.LogFont.CharSet;
            set => _font.LogFont.CharSet = value;
        }

        [XmlAttribute]
        public byte ClipPrecision
        {
            get => _font.LogFont.ClipPrecision;
            set => _font.LogFont.ClipPrecision = value;
        }

        [XmlAttribute]
        public string Color
        {
            // Color is written in HTML form, a name for known colors and "#RRGGBB" otherwise, and
            // parsed back with ColorTranslator.FromHtml.
            get => ColorTranslator.ToHtml(_font.Color);
            set => _font.Color = ColorTranslator.FromHtml(value);
        }

        [XmlAttribute]
        public int Escapement
        {
            get => _font.LogFont.Escapement;
            set => _font.LogFont.Escapement = value;
        }

        [XmlAttribute]
        public string FaceName
        {
            get => _font.LogFont.FaceName;
            set => _font.LogFont.FaceName = value;
        }

        [XmlAttribute]
        public string FontStyleOriginKey
        {
            // The empty setter only lets XmlSerializer include this value on output. Any value
            // read back is dropped, so a deserialized row holds no reference to a font style.
            get => _fontStyle?.OriginKey;
            set { }
        }

        [XmlAttribute]
        public int Height
        {
            get => _font.LogFont.Height;
            set => _font.LogFont.Height = value;
        }

        [XmlAttribute]
        public byte Italic
        {
            get => _font.LogFont.Italic;
            set => _font.LogFont.Italic = value;
        }

        [XmlAttribute]
        public int Lcid
        {
            get => _culture.LCID;
            // CultureInfo.GetCultureInfo throws CultureNotFoundException for an LCID it does not
            // know.
            set => _culture = CultureInfo.GetCultureInfo(value);
        }

        [XmlAttribute]
        public int Orientation
        {
            get => _font.LogFont.Orientation;
            set => _font.LogFont.Orientation = value;
        }

        [XmlAttribute]
        public byte OutPrecision
        {
            get => _font.LogFont.OutPrecision;
            set => _font.LogFont.OutPrecision = value;
        }

        [XmlAttribute]
        public byte PitchAndFamily
        {
            get => _font.LogFont.PitchAndFamily;
            set => _font.LogFont.PitchAndFamily = value;
        }

        [XmlAttribute]
        public byte Quality
        {
            get => _font.LogFont.Quality;
            set => _font.LogFont.Quality = value;
        }

        [XmlAttribute]
        public byte StrikeOut
        {
            get => _font.LogFont.StrikeOut;
            set => _font.LogFont.StrikeOut = value;
        }

        [XmlAttribute]
        public byte Underline
        {
            get => _font.LogFont.Underline;
            set => _font.LogFont.Underline = value;
        }

        [XmlAttribute]
        public int Weight
        {
            get => _font.LogFont.Weight;
            set => _font.LogFont.Weight = value;
        }

        [XmlAttribute]
        public int Width
        {
            get => _font.LogFont.Width;
            set => _font.LogFont.Width = value;
        }
    }
}
