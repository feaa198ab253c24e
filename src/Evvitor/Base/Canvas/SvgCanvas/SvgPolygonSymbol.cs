/*
 * Writes a polygon symbol as SVG. One pass over the points builds the scaled outline and, when the
 * symbol has a shadow, a copy shifted by 10 units. Both rings are closed by repeating the first
 * point when needed. The shadow polygon comes first so that the main polygon is painted over it.
 * Active symbols use their own pen and brush, inactive ones the canvas defaults, and an optional
 * link opening from the style builder is placed in front.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    [DebuggerDisplay("Polygon, Position = {Position}, Size = {Size}")]
    public class SvgPolygonSymbol : PolygonSymbolBase
    {
        #region private constants
        /// <summary>
        /// {0} is the space-separated "x,y" list and {1} the stroke and fill style.
        /// </summary>
        private const String SvgPolygon = "<polygon points=\"{0}\" style=\"{1}\" />";
        #endregion

        #region private fields
        private SvgCanvas _svgCanvas;
        #endregion

        #region constructors and destructor
        internal SvgPolygonSymbol(SvgCanvas canvas, PointF[] points, PenInfo pen, BrushInfo brush)
          : base(canvas, points, pen, brush)
        {
            _svgCanvas = canvas;
        }
        #endregion

        #region private properties
        #endregion

        #region public methods

        // Draws the polygons
        public override void DrawSymbol()
        {
            var writer = _svgCanvas.SvgStreamWriter;
            var scaling = _svgCanvas.Scaling;
            // <polygon style="stroke:blue;stroke-width:1" points="148,322 197,322 222,395 123,395">

            var width = String.Empty;
            var points = String.Empty;
            var shadow = String.Empty;

            foreach (var point in this.Points)
            {
                points += (points.Length > 0 ? " " : "") + GraphicUtility.ToPixel(point.X * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture) + "," + GraphicUtility.ToPixel(point.Y * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture);

                // The shadow point is moved 10 units right and down before scaling. At scaling 1,
                // (100, 50) becomes "110,60".
                if (HasShadow)
                {
                    shadow += (shadow.Length > 0 ? " " : "") + GraphicUtility.ToPixel((point.X + 10F) * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture) + "," + GraphicUtility.ToPixel((point.Y + 10F) * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture);
                }
            }

            // If there are more than two points and the last differs from the first, the first
            // point is repeated to close the ring. Outlines that are already closed, or have two
            // points or fewer, are left as they are.
            if (Points.Length > 2 && Points[0] != Points[Points.Length - 1])
            {
                points += " " + GraphicUtility.ToPixel(Points[0].X * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture) + "," + GraphicUtility.ToPixel(Points[0].Y * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture);

                if (HasShadow)
                {
                    shadow += " " + GraphicUtility.ToPixel((Points[0].X + 10F) * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture) + "," + GraphicUtility.ToPixel((Points[0].Y + 10F) * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture);
                }
            }

            // The shadow element starts the output string, and later SVG elements paint over
            // earlier ones, so the shape covers its shadow.
            if (HasShadow)
            {
                width = String.Format(CultureInfo.InvariantCulture, SvgPolygon,
                                  shadow,
                                  SvgCanvas.GetSvgShadowStrokeFillStyle(CanvasBase.ShadowBrush));
            }

            // Inactive symbols are drawn with the canvas's InActivePen and InActiveBrush.
            var style = SvgCanvas.GetSvgStrokeFillStyle(IsActive ? FirstPen : CanvasBase.InActivePen,
                                                        IsActive ? FirstBrush : CanvasBase.InActiveBrush, out String markupLinkBegin);

            width += String.Format(CultureInfo.InvariantCulture, SvgPolygon,
                                  points,
                                  style);

            // The link opening goes before the shadow as well, so it precedes both polygons.
            if (markupLinkBegin != null)
                width = markupLinkBegin + width;

            writer.WriteLine(width);
        }
        #endregion
    }
}
