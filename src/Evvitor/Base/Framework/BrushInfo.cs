using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// The persisted form of a brush: type, colour, hatch style and, for gradients, the
    /// LinearGradient in Data. The default value is the empty brush. In the method configuration
    /// a brush may name a global brush by its key only; Init then takes the global brush's values.
    /// </summary>
    [Serializable]
    public partial struct BrushInfo : IEquatable<BrushInfo>
    {
        /// <summary>
        /// The direction and colours of a linear gradient brush.
        /// </summary>
        [Serializable]
        public class LinearGradient
        {
            /// <summary>
            /// The angle in degrees; without one, Mode gives the direction.
            /// </summary>
            public float? Angle { get; set; }

            public Color EndingColor { get; set; }

            public LinearGradientMode Mode { get; set; }

            public Color StartingColor { get; set; }
        }

        /// <summary>
        /// Missing values give a solid white brush.
        /// </summary>
        public BrushInfo(BrushType? brushType = null, HatchStyle? hatchStyle = null, Color? brushColor = null, object data = null)
        {
            BrushKey = null;
            Type = brushType ?? BrushType.Solid;
            Hatch = hatchStyle ?? default(HatchStyle);
            Color = brushColor ?? Color.White;
            Style = 0;
            Data = data;
        }

        /// <summary>
        /// A gradient brush; its colour is the gradient's starting colour.
        /// </summary>
        public BrushInfo(LinearGradient gradient)
            : this(BrushType.LinearGradient, null, gradient?.StartingColor ?? Color.Empty, gradient)
        {
        }

        public static BrushInfo Empty => default(BrushInfo);

        /// <summary>
        /// The key of a global brush of the method configuration.
        /// </summary>
        [XmlAttribute("Key")]
        public string BrushKey { get; set; }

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

        [XmlAttribute("Type")]
        public BrushType Type { get; set; }

        [XmlAttribute("Hatch")]
        public HatchStyle Hatch { get; set; }

        [XmlAttribute("Style")]
        public int Style { get; set; }

        /// <summary>
        /// Extra data of the brush type, e.g. the LinearGradient of a gradient brush.
        /// </summary>
        [XmlIgnore]
        public object Data { get; set; }

        /// <summary>
        /// A brush without colour and data, as the default value is.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty => Color.IsEmpty && Data == null;

        /// <summary>
        /// The brush for an area of unknown size; a gradient then runs over a unit square.
        /// </summary>
        public Brush ToBrush()
        {
            return ToBrush(new RectangleF(0f, 0f, 1f, 1f));
        }

        /// <summary>
        /// The brush for the given area (gradients run across it). A texture brush has no image
        /// here and paints its colour.
        /// </summary>
        public Brush ToBrush(RectangleF bounds)
        {
            switch (Type)
            {
                case BrushType.None:
                    return new SolidBrush(Color.Transparent);
                case BrushType.Hatch:
                    return new HatchBrush(Hatch, Color, Color.Transparent);
                case BrushType.LinearGradient:
                    if (Data is LinearGradient gradient && bounds.Width > 0f && bounds.Height > 0f)
                    {
                        return gradient.Angle.HasValue
                            ? new LinearGradientBrush(bounds, gradient.StartingColor, gradient.EndingColor, gradient.Angle.Value)
                            : new LinearGradientBrush(bounds, gradient.StartingColor, gradient.EndingColor, gradient.Mode);
                    }
                    return new SolidBrush(Color);
                default:
                    return new SolidBrush(Color);
            }
        }

        public static BrushInfo FromBrush(Brush brush)
        {
            switch (brush)
            {
                case SolidBrush solid:
                    return new BrushInfo(BrushType.Solid, null, solid.Color);
                case HatchBrush hatch:
                    return new BrushInfo(BrushType.Hatch, hatch.HatchStyle, hatch.ForegroundColor);
                case LinearGradientBrush linear:
                    return new BrushInfo(CreateLinearGradient(linear.LinearColors[0], linear.LinearColors[1], LinearGradientMode.Horizontal, null));
                case TextureBrush _:
                    return new BrushInfo(BrushType.Texture, null, Color.Empty);
                default:
                    return Empty;
            }
        }

        public static LinearGradient CreateLinearGradient(Color startingColor, Color endingColor, LinearGradientMode mode, float? angle)
        {
            return new LinearGradient { StartingColor = startingColor, EndingColor = endingColor, Mode = mode, Angle = angle };
        }

        /// <summary>
        /// Equal if type, colour (by ARGB value), hatch, style and gradient are equal.
        /// </summary>
        public bool Equals(BrushInfo other)
        {
            return Type == other.Type && Hatch == other.Hatch && Style == other.Style
                   && Color.IsEmpty == other.Color.IsEmpty && Color.ToArgb() == other.Color.ToArgb()
                   && GradientEquals(Data as LinearGradient, other.Data as LinearGradient)
                   && (Data is LinearGradient || Equals(Data, other.Data));
        }

        private static bool GradientEquals(LinearGradient left, LinearGradient right)
        {
            if (left == null || right == null)
            {
                return left == right;
            }

            return left.Angle == right.Angle && left.Mode == right.Mode
                   && left.StartingColor.ToArgb() == right.StartingColor.ToArgb()
                   && left.EndingColor.ToArgb() == right.EndingColor.ToArgb();
        }

        public override bool Equals(object obj)
        {
            return obj is BrushInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            return ((Color.ToArgb() * 397) ^ (int)Type) * 397 ^ (int)Hatch;
        }
    }
}
