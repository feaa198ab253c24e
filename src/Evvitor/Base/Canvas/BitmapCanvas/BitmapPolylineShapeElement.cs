using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    /// <summary>
    /// The bitmap polyline shape element.
    /// </summary>
    internal class BitmapPolylineShapeElement : PolylineShapeElementBase
    {
        #region Instance Data

        /// <summary>
        /// The <see cref="BitmapCanvas"/> we are drawn upon.
        /// </summary>
        private BitmapCanvas _bitmapCanvas;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="BitmapPolylineShapeElement"/> class.
        /// </summary>
        /// <param name="canvas">
        /// The bitmap canvas.
        /// </param>
        /// <param name="geometryDefinition">
        /// The geometry definition.
        /// </param>
        /// <param name="originX">
        /// The origin x.
        /// </param>
        /// <param name="originY">
        /// The origin y.
        /// </param>
        /// <param name="tailX">
        /// The tail x.
        /// </param>
        /// <param name="tailY">
        /// The tail y.
        /// </param>
        public BitmapPolylineShapeElement(
            BitmapCanvas canvas,
            string geometryDefinition,
            float originX,
            float originY,
            float tailX,
            float tailY)
            : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
        {
            // Kept as the concrete canvas type because Draw needs its RenderingGraphics.
            _bitmapCanvas = canvas;
        }

        #endregion

        /// <summary>
        /// The draw.
        /// </summary>
        /// <param name="shapeDimension">
        /// The shape dimension.
        /// </param>
        /// <param name="brushInfoTriple">
        /// The brush info triple.
        /// </param>
        /// <param name="penInfoTriple">
        /// The pen info triple.
        /// </param>
        /// <param name="isShadow">
        /// The is shadow.
        /// </param>
        /// <param name="parentSymbol">
        /// The parent symbol.
        /// </param>
        internal override void Draw(RectangleF shapeDimension, BrushInfoTriple brushInfoTriple, PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol)
        {
            var g = _bitmapCanvas.RenderingGraphics;

            BrushInfo privateBrush1Brush;
            BrushInfo privateBrush2Brush;
            // Without a brush triple, only the element's explicit colours are used for both
            // brushes.
            if (brushInfoTriple != null)
            {
                privateBrush1Brush = this.DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor);
                privateBrush2Brush = this.DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2);
            }
            else
            {
                privateBrush1Brush = new BrushInfo(null, null, this._explicitPredefinedBrushColor, null);
                privateBrush2Brush = new BrushInfo(null, null, this._explicitPredefinedBrushColor2, null);
            }

            Color penColor;
            if (penInfoTriple != null)
            {
                penColor = this.ToColor(penInfoTriple, PenColorIndex, PenColor);
            }
            else
            {
                penColor = PenColor;
            }

            float penWidth;
            if (penInfoTriple != null)
            {
                penWidth = this.ToPenWidth(penInfoTriple, PenWidthIndex, PenWidth);
            }
            else
            {
                penWidth = PenWidth;
            }

            // Color.Empty means the user don't  want to see a border
            Brush brush = null;
            Pen pen = null;

            // A pen is only created for a non-empty colour. Otherwise pen stays null and no border
            // is drawn.
            if (penColor != Color.Empty)
            {
                pen = new Pen(penColor, penWidth);
                pen.StartCap = StartLineCap;
                pen.EndCap = EndLineCap;
                pen.LineJoin = this._numLineJoin;

                // Assigning DashPattern switches the pen to a custom dash style. The DashStyle
                // assignment after it decides the final style.
                if (DashArray != null)
                {
                    pen.DashPattern = this.DashArray;
                    pen.DashStyle = this.DashStyle;
                }
            }

            if (FormulaPoints != null)
            {
                // Origin and tail are converted to a size. For example, origin (10,20) and tail
                // (50,80) give a 40 x 60 rectangle.
                if (shapeDimension.Equals(RectangleF.Empty))
                    shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
                PointF[] points = Points(shapeDimension, 1f);
                // Fewer than two points draws nothing at all.
                if ((points != null) && (points.Length > 1))
                {
                    // if polyline have same start-ending points
                    if (points[points.Length - 1].X == points[0].X && points[points.Length - 1].Y == points[0].Y)
                    {
                        // Only a polyline whose last point equals its first, by exact float
                        // comparison, is filled. Open polylines are stroked only.
                        var polygonCoordinates = BoundingRectangle(points);
                        brush = GetBrush(polygonCoordinates, shapeDimension, privateBrush1Brush, privateBrush2Brush);
                        if (brush != null)
                            g.FillPolygon(brush, points);
                    }
                    if (pen != null)
                        g.DrawLines(pen, points);
                }
            }

            if (pen != null)
            {
                pen.Dispose();
                pen = null;
            }

            if (brush != null)
            {
                brush.Dispose();
                brush = null;
            }
        }
    }
}
