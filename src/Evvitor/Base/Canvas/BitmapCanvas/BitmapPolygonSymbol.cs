using System.Diagnostics;
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    /// <summary>
    /// The bitmap polygon symbol.
    /// </summary>
    [DebuggerDisplay("Polygon, Position = {Position}, Size = {Size}")]
    public class BitmapPolygonSymbol : PolygonSymbolBase
    {
        #region Instance Data

        /// <summary>
        /// The <see cref="BitmapCanvas"/> we are drawn upon.
        /// </summary>
        private readonly BitmapCanvas _bitmapCanvas;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="BitmapPolygonSymbol"/> class.
        /// </summary>
        /// <param name="canvas">
        /// The canvas.
        /// </param>
        /// <param name="points">
        /// The points.
        /// </param>
        /// <param name="pen">
        /// The pen.
        /// </param>
        /// <param name="brush">
        /// The brush.
        /// </param>
        internal BitmapPolygonSymbol(BitmapCanvas canvas, PointF[] points, PenInfo pen, BrushInfo brush)
            : base(canvas, points, pen, brush)
        {
            // Kept as the concrete canvas type because DrawSymbol needs its RenderingGraphics.
            this._bitmapCanvas = canvas;
        }

        #endregion

        public override void DrawSymbol()
        {
            var g = _bitmapCanvas.RenderingGraphics;


            // The shadow is the same polygon shifted 10 units right and down. It is painted first
            // so the symbol covers it.
            if (HasShadow)
            {
                var shadowPoints = new PointF[Points.Length];
                for (int i = 0; i < shadowPoints.Length; i++)
                {
                    shadowPoints[i] = new PointF(Points[i].X + 10f, Points[i].Y + 10f);

                }
                using (var shadowBrush = CanvasBase.ShadowBrush.ToBrush())
                {
                    g.FillPolygon(shadowBrush, shadowPoints);
                }
            }
            {
                // Inactive symbols use the canvas-wide inactive brush and pen instead of their
                // own, which gives the greyed look. The brush is laid out over Position and Size.
                var brush = (IsActive ? FirstBrush : CanvasBase.InActiveBrush).ToBrush(new RectangleF(Position, Size));
                try
                {
                    g.FillPolygon(brush, base.Points);
                }
                finally
                {
                    brush?.Dispose();
                }

                // Draw polygon line
                {
                    // The outline is drawn after the fill so the fill does not cover it.
                    var pen = (IsActive ? FirstPen : CanvasBase.InActivePen).ToPen();
                    try
                    {
                        g.DrawPolygon(pen, base.Points);
                    }
                    finally
                    {
                        pen?.Dispose();
                    }
                }
            }
        }
    }
}
