/*
 * Writes a line or connector symbol as one SVG polyline. Points are scaled and snapped. When
 * Rounding is set, CalculateCurvedPath replaces the corner points with a curved point list. For
 * each arrowhead the code finds the end point and its nearest different neighbour. The canvas
 * style builder then turns these into the stroke style, the marker references and an optional link
 * opening. The connection shape id goes into a data attribute, and the element is written as one
 * line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using System.Drawing;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    [DebuggerDisplay("Lines, Position = {Position}, Size = {Size}")]
    public class SvgLinesSymbol : LinesSymbolBase, IFixed
    {
        #region private constants
        /// <summary>
        /// Slots: {0} the "x,y x,y" point list, {1} stroke style, {2}/{3} start and end marker
        /// references, {4} connection shape id. fill="none" keeps the open path from being filled.
        /// </summary>
        private const String SvgLines = "<polyline fill=\"none\" points=\"{0}\" style=\"{1}\" marker-start=\"{2}\" marker-end=\"{3}\" data-pz-shape-id=\"{4}\" />";
        #endregion

        #region private fields
        private SvgCanvas _svgCanvas;
        #endregion

        #region constructors and destructor
        internal SvgLinesSymbol(SvgCanvas canvas, PointF[] points, PenInfo pen,
                                ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId)
          : base(canvas, points, pen, startArrow, endArrow, cxnShapeId)
        {
            _svgCanvas = canvas;
        }
        #endregion

        #region private properties
        #endregion
        /// <summary>
        /// Part of IFixed.
        /// </summary>
        public Fixation Fixation { get; set; }
        #region public methods

        // Draw the lines
        public override void DrawSymbol()
        {
            var writer = _svgCanvas.SvgStreamWriter;
            var scaling = _svgCanvas.Scaling;

            // <polyline fill="none" points="265,475 565,475" 
            // style="stroke: #000000; stroke-width: 1.0" markerStart="" markerEnd="url(#1)" />

            var width = String.Empty;
            var points = String.Empty;

            // Only when both rounding dimensions are zero or less are the points written as they
            // are; a positive width or height switches to the curved path.
            if (this.Rounding.Width <= 0 && this.Rounding.Height <= 0)
            {
                foreach (var point in this.Points)
                {
                    // A space separates the points, so two points give "265,475 565,475" at
                    // scaling 1.
                    points += (points.Length > 0 ? " " : "") + GraphicUtility.ToPixel(point.X * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture) + "," + GraphicUtility.ToPixel(point.Y * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture);
                }
            }
            else
            {
                // The points are scaled and snapped before the curve is computed. The curve's
                // extra points are therefore in output pixels and are written without further
                // snapping.
                var scaledPoints = new PointF[this.Points.Count()];
                for (int i = 0; i < this.Points.Count(); i++)
                {
                    scaledPoints[i] = new PointF(GraphicUtility.ToPixel(this.Points[i].X * scaling, GraphicUtility.RoundingType.Multiple), GraphicUtility.ToPixel(this.Points[i].Y * scaling, GraphicUtility.RoundingType.Multiple));
                }
                // The corner size is scaled too, and rounded down with Floor rather than snapped
                // like a coordinate.
                var roundingSize = new SizeF(GraphicUtility.ToPixel(this.Rounding.Width * scaling, GraphicUtility.RoundingType.Floor), GraphicUtility.ToPixel(Rounding.Height * scaling, GraphicUtility.RoundingType.Floor));
                var curvedLinePoints = this.CalculateCurvedPath(scaledPoints, roundingSize);
                foreach (var point in curvedLinePoints)
                {
                    // Each curved point gets a leading space, so this list starts with a space,
                    // unlike the straight-line list.
                    points += " " + point.X.ToString(CultureInfo.InvariantCulture) + "," + point.Y.ToString(CultureInfo.InvariantCulture);
                }
            }

            var startPoint = PointF.Empty;
            var startArrowPoint = PointF.Empty;

            // Arrowhead direction needs two different points. For [A, A, B], the walk skips the
            // duplicate and uses B. If every point equals the first, second ends up equal to it.
            // Points is read at index 0, so it must not be empty when a start arrow is set. The
            // unscaled points are passed on.
            if (StartArrow.HasValue)
            {
                var first = Points[0];
                var second = first;
                for (int i = 1; i < Points.Length; i++)
                {
                    second = Points[i];
                    if (second != first) break;
                }
                startPoint = first;
                startArrowPoint = second;
            }

            var endPoint = PointF.Empty;
            var endArrowPoint = PointF.Empty;

            // Mirrors the start search from the end. For [A, B, B], preLast becomes A.
            if (EndArrow.HasValue)
            {
                var last = Points[Points.Length - 1];
                var preLast = last;
                for (int i = Points.Length - 2; i >= 0; i--)
                {
                    preLast = Points[i];
                    if (preLast != last) break;
                }
                endPoint = last;
                endArrowPoint = preLast;
            }

            // An inactive line uses the canvas's InActivePen instead of its own first pen. No
            // brush is passed (null).
            var style = SvgCanvas.GetSvgStrokeFillStyle(IsActive ? FirstPen : CanvasBase.InActivePen, StartArrow, startPoint,
                                                        startArrowPoint, EndArrow, endPoint, endArrowPoint, null, out String markupLinkBegin, out String markerStart, out String markerEnd);

            // Missing markers or a missing shape id become empty attribute values instead of the
            // text "null".
            width = String.Format(CultureInfo.InvariantCulture, SvgLines,
                                  points,
                                  style,
                                  markerStart ?? String.Empty,
                                  markerEnd ?? String.Empty,
                                  CxnShapeId ?? String.Empty);

            // The link opening returned by the style builder goes in front of the polyline
            // element.
            if (markupLinkBegin != null)
                width = markupLinkBegin + width;

            writer.WriteLine(width);
        }
        #endregion
    }
}
