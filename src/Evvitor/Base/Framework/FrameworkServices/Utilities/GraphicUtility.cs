/*
 * Converts drawing measurements between pixels at 72 DPI and lo-metric units (tenths of a
 * millimetre, 254 per inch), with a choice of rounding modes. It also builds the CSS class strings
 * for a shape's comparison state, fixation and plane type, escapes XML text, and converts colours
 * to and from HTML notation. The float Round method does all the rounding, and the point, size and
 * rectangle overloads apply it to each coordinate.
 */
using System;
using Evvitor.Base.Framework;
using System.Drawing;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class GraphicUtility
    {
        /// <summary>
        /// 72 pixels make one inch, so 72 px equals 254 lo-metric units and 36 px equals 127.
        /// </summary>
        public const float DPI = 72f;
        public const string HORIZONTAL_FIXATION_CSS_CLASS = "pz-h-fix";
        public const string PLANE_TYPE_BODY_CSS_CLASS = "pz-plane-body";
        public const string PLANE_TYPE_BODY_DEFAULT_CSS_CLASS = "pz-plane-body pz-plane-default";
        public const string PLANE_TYPE_BODY_SUPPLEMENTAL_CSS_CLASS = "pz-plane-body pz-plane-supplemental";
        public const string PLANE_TYPE_HEADER_CSS_CLASS = "pz-plane-header";
        public const string PLANE_TYPE_HEADER_DEFAULT_CSS_CLASS = "pz-plane-header pz-plane-default";
        public const string PLANE_TYPE_HEADER_SUPPLEMENTAL_CSS_CLASS = "pz-plane-header pz-plane-supplemental";
        public const string VERTICAL_FIXATION_CSS_CLASS = "pz-v-fix";

        public static string EscapeXmlText(this string text)
        {
            // & is replaced first so the & of the entities added afterwards is not escaped again;
            // quotes are left unchanged, and null becomes "".
            return (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        public static string GetComparisonCssClass(this IShape shape)
        {
            if (shape == null)
                return string.Empty;

            // The three flags are read from shape attributes and checked in order, so "added" wins
            // over "removed", and "removed" wins over "modified".
            var added = shape.GetAttributeValue<bool>("application/x-attribute.comparison-view-added");
            var removed = shape.GetAttributeValue<bool>("application/x-attribute.comparison-view-removed");
            var modified = shape.GetAttributeValue<bool>("application/x-attribute.comparison-view-modified");

            // Each result starts with a space so it can be appended straight onto an existing
            // class list.
            if (added)
                return " pz-shape-added";
            if (removed)
                return " pz-shape-deleted";
            if (modified)
                return " pz-shape-modified";
            return string.Empty;
        }

        public static string GetFixationCssClass(this Evvitor.Base.Framework.Canvas.IFixed fixedElement)
        {
            if (fixedElement == null)
                return string.Empty;

            switch (fixedElement.Fixation)
            {
                case Fixation.None:
                    return string.Empty;
                case Fixation.Vertical:
                    return GraphicUtility.VERTICAL_FIXATION_CSS_CLASS;
                case Fixation.Horizontal:
                    return GraphicUtility.HORIZONTAL_FIXATION_CSS_CLASS;
                case Fixation.Both:
                    // Both yields "pz-v-fix pz-h-fix".
                    return GraphicUtility.VERTICAL_FIXATION_CSS_CLASS + " " + GraphicUtility.HORIZONTAL_FIXATION_CSS_CLASS;
                default:
                    return string.Empty;
            }
        }

        public static string GetPlaneTypeCssClass(this Evvitor.Base.Framework.Canvas.IPlane planeElement)
        {
            if (planeElement == null)
                return string.Empty;

            switch (planeElement.PlaneType)
            {
                case PlaneTypes.None:
                    return string.Empty;
                case PlaneTypes.Header:
                    return GraphicUtility.PLANE_TYPE_HEADER_CSS_CLASS;
                case PlaneTypes.Body:
                    return GraphicUtility.PLANE_TYPE_BODY_CSS_CLASS;
                // The Default and Supplemental variants return the base plane class followed by a
                // modifier class, so rules that target the base class still apply to them.
                case PlaneTypes.DefaultHeader:
                    return GraphicUtility.PLANE_TYPE_HEADER_DEFAULT_CSS_CLASS;
                case PlaneTypes.DefaultBody:
                    return GraphicUtility.PLANE_TYPE_BODY_DEFAULT_CSS_CLASS;
                case PlaneTypes.SupplementalHeader:
                    return GraphicUtility.PLANE_TYPE_HEADER_SUPPLEMENTAL_CSS_CLASS;
                case PlaneTypes.SupplementalBody:
                    return GraphicUtility.PLANE_TYPE_BODY_SUPPLEMENTAL_CSS_CLASS;
                default:
                    return string.Empty;
            }
        }

        public static PointF Round(this PointF point, RoundingType round = RoundingType.RoundToDotFive)
        {
            return new PointF(point.X.Round(round), point.Y.Round(round));
        }

        public static float Round(this float s, RoundingType round)
        {
            switch (round)
            {
                case RoundingType.RoundToDotFive:
                    // Shifting by 0.5, rounding and shifting back puts values on the half pixel:
                    // 3.2 becomes Round(2.7)+0.5 = 3.5. Math.Round rounds halves to even, so 3.0
                    // becomes 2.5 while 4.0 becomes 4.5.
                    return Convert.ToSingle(Math.Round(s - 0.5f)) + 0.5f;
                case RoundingType.RoundToDotZero:
                    return Convert.ToSingle(Math.Round(s));
                case RoundingType.Floor:
                    return Convert.ToSingle(Math.Floor(s));
                case RoundingType.Ceiling:
                    return Convert.ToSingle(Math.Ceiling(s));
                case RoundingType.UpToMax1Decimal:
                    // Always rounds up to one decimal place: 1.25 becomes Ceiling(12.5)/10 = 1.3.
                    return Convert.ToSingle(Math.Ceiling(s * 10.0) / 10.0);
                case RoundingType.UpToMax2Decimals:
                    // Always rounds up to two decimal places: 0.125 becomes 0.13.
                    return Convert.ToSingle(Math.Ceiling(s * 100.0) / 100.0);
                case RoundingType.Point3:
                    return Convert.ToSingle(Math.Round(s, 3));
                default:
                    // WithoutRounding, and its aliases None and Fractional, have no case of their
                    // own and end up here, returning the value unchanged.
                    return s;
            }
        }

        public static SizeF Round(this SizeF size, RoundingType round = RoundingType.RoundToDotZero)
        {
            return new SizeF(size.Width.Round(round), size.Height.Round(round));
        }

        public static RectangleF Round(this RectangleF rect)
        {
            // The position goes to the half pixel and the size to a whole number, matching the
            // defaults of the point and size overloads.
            return new RectangleF(rect.Location.Round(RoundingType.RoundToDotFive), rect.Size.Round(RoundingType.RoundToDotZero));
        }

        /// <summary>
        /// A new bitmap of the given size holding the image scaled to it.
        /// </summary>
        public static Bitmap ResizeImage(this Image image, int width, int height)
        {
            // The caller owns the returned Bitmap and must dispose it.
            var result = new Bitmap(width, height);
            // Copies the source's resolution metadata so the new bitmap reports the same DPI.
            result.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (var graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, width, height);
            }

            return result;
        }

        public static Color ToColor(this string colorString, Color fallback)
        {
            try
            {
                // Any exception from parsing, for example from a malformed hex string, returns the
                // fallback instead.
                return ColorTranslator.FromHtml(colorString);
            }
            catch
            {
                return fallback;
            }
        }

        public static string ToHtml(this Color color)
        {
            if (color.IsEmpty || color == Color.Transparent) //Transparent is a special color created with argb(0,0,0,0) that does not return TRUE if compared with IsEmtpy
                return "NONE";
            else
                return ColorTranslator.ToHtml(color);
        }

        public static float ToLoMetric(this float pixel, RoundingType round = RoundingType.WithoutRounding)
        {
            // Example: 36 px / 72 * 254 = 127 lo-metric.
            return (pixel / GraphicUtility.DPI * 254f).Round(round);
        }

        public static PointF ToLoMetric(this PointF pixel, RoundingType round = RoundingType.WithoutRounding)
        {
            return new PointF(pixel.X.ToLoMetric(RoundingType.WithoutRounding), pixel.Y.ToLoMetric(RoundingType.WithoutRounding));
        }

        public static SizeF ToLoMetric(this SizeF pixel, RoundingType round = RoundingType.WithoutRounding)
        {
            return new SizeF(pixel.Width.ToLoMetric(RoundingType.WithoutRounding), pixel.Height.ToLoMetric(RoundingType.WithoutRounding));
        }

        public static float ToPixel(this float loMetric, RoundingType round = RoundingType.WithoutRounding)
        {
            // Example: 254 lo-metric / 254 * 72 = 72 px.
            return (loMetric / 254f * GraphicUtility.DPI).Round(round);
        }

        public static PointF ToPixel(this PointF point, RoundingType round = RoundingType.RoundToDotFive)
        {
            return new PointF(point.X.ToPixel(round), point.Y.ToPixel(round));
        }

        public static SizeF ToPixel(this SizeF size, RoundingType round = RoundingType.RoundToDotZero)
        {
            return new SizeF(size.Width.ToPixel(round), size.Height.ToPixel(round));
        }

        public static RectangleF ToPixel(this RectangleF rect)
        {
            // The location goes to the half pixel and the size to a whole pixel, the same split as
            // the rectangle Round.
            return new RectangleF(rect.Location.ToPixel(RoundingType.RoundToDotFive), rect.Size.ToPixel(RoundingType.RoundToDotZero));
        }

        public static string ToVmlPixel(this float loMetric, RoundingType round = RoundingType.WithoutRounding)
        {
            // Formats with the invariant culture so the decimal separator is always "."; for
            // example, 127 lo-metric gives "36".
            return loMetric.ToPixel(round).ToString(CultureInfo.InvariantCulture);
        }

        public enum RoundingType
        {
            WithoutRounding = 0,
            RoundToDotFive = 1,
            RoundToDotZero = 2,
            Floor = 3,
            Ceiling = 4,
            UpToMax1Decimal = 5,
            UpToMax2Decimals = 6,
            // three decimal places
            Point3 = 7,
            /// <summary>
            /// The aliases share values with the named modes, so Round takes them through the same
            /// switch branch.
            /// </summary>
            None = WithoutRounding,
            Round = RoundToDotZero,
            RoundNearest = RoundToDotZero,
            // positions go to pixel centres, sizes keep their fraction
            Multiple = RoundToDotFive,
            Fractional = WithoutRounding
        }
    }
}
