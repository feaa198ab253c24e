using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// The persisted form of a pen: colour, dash style and width. The default value is the empty
    /// pen. In the method configuration a pen may name a global pen by its key only; Init then
    /// takes the global pen's values.
    /// </summary>
    [Serializable]
    public partial struct PenInfo : IEquatable<PenInfo>
    {
        /// <summary>
        /// Missing values give a solid black pen of width 1.
        /// </summary>
        public PenInfo(DashStyle? penStyle = null, float? penWidth = null, Color? penColor = null)
        {
            PenKey = null;
            Style = penStyle ?? DashStyle.Solid;
            Width = penWidth ?? 1f;
            Color = penColor ?? Color.Black;
        }

        public PenInfo(Color penColor, float penWidth)
            : this(DashStyle.Solid, penWidth, penColor)
        {
        }

        public static PenInfo Empty => default(PenInfo);

        /// <summary>
        /// The key of a global pen of the method configuration.
        /// </summary>
        [XmlAttribute("Key")]
        public string PenKey { get; set; }

        [XmlIgnore]
        public Color Color { get; set; }

        /// <summary>
        /// The colour as HTML text ("Red", "#FF0000", "#80FF0000" with alpha); null for no colour.
        /// </summary>
        [XmlAttribute("Color")]
        public string HtmlColor
        {
            get => ColorText.ToHtml(Color);
            set => Color = ColorText.FromHtml(value);
        }

        [XmlAttribute("Style")]
        public DashStyle Style { get; set; }

        [XmlAttribute("Width")]
        public float Width { get; set; }

        /// <summary>
        /// A pen without colour and width, as the default value is.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty => Color.IsEmpty && Width == 0f;

        public Pen ToPen()
        {
            return new Pen(Color, Width) { DashStyle = Style };
        }

        public static PenInfo FromPen(Pen pen)
        {
            return pen == null ? Empty : new PenInfo(pen.DashStyle, pen.Width, pen.Color);
        }

        /// <summary>
        /// Equal if colour (by ARGB value), style and width are equal.
        /// </summary>
        public bool Equals(PenInfo other)
        {
            return Color.IsEmpty == other.Color.IsEmpty && Color.ToArgb() == other.Color.ToArgb()
                   && Style == other.Style && Width.Equals(other.Width);
        }

        public override bool Equals(object obj)
        {
            return obj is PenInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (Color.ToArgb() * 397 ^ (int)Style) * 397 ^ Width.GetHashCode();
        }
    }
}
