using System.Diagnostics;
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    /// <summary>
    /// The bitmap rectangle symbol.
    /// </summary>
    [DebuggerDisplay("Rectangle, Position = {Position}, Size = {Size}, CurvatureSize = {_curvatureSize}")]
    public class BitmapRectangleSymbol : RectangleSymbolBase
    {
        #region Instance Data

        /// <summary>
        /// The <see cref="BitmapCanvas"/> we are drawn upon.
        /// </summary>
        private readonly BitmapCanvas _bitmapCanvas;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="BitmapRectangleSymbol"/> class.
        /// </summary>
        /// <param name="canvas">
        /// The canvas.
        /// </param>
        /// <param name="position">
        /// The position.
        /// </param>
        /// <param name="size">
        /// The size.
        /// </param>
        /// <param name="curvatureSize">
        /// The curvature size.
        /// </param>
        /// <param name="pen">
        /// The pen.
        /// </param>
        /// <param name="brush">
        /// The brush.
        /// </param>
        internal BitmapRectangleSymbol(
            BitmapCanvas canvas,
            PointF position,
            SizeF size,
            SizeF curvatureSize,
            PenInfo pen,
            BrushInfo brush)
            : base(canvas, position, size, curvatureSize, pen, brush)
        {
            // Kept as the concrete canvas type because drawing needs RenderingGraphics and
            // RoundedRectangle.
            this._bitmapCanvas = canvas;
        }

        #endregion

        public override void DrawSymbol()
        {
            Graphics g = _bitmapCanvas.RenderingGraphics;

            RectangleF rectangle = new RectangleF(Position, Size);
            RectangleF rectangleShadow = rectangle;
            // The shadow sits 10 units right and down and is drawn before the symbol so the symbol
            // covers it.
            rectangleShadow.X += 10;
            rectangleShadow.Y += 10;

            // Curvature is a fraction of the width and height, clamped to 0..1 on a copy so the
            // stored value is not changed.
            SizeF cp = CurvatureSize;

            // restrict curvature points to range from 0 to 1 (= fraction of height/width)
            if (cp.Width < 0) cp.Width = 0;
            else if (cp.Width > 1) cp.Width = 1;
            if (cp.Height < 0) cp.Height = 0;
            else if (cp.Height > 1) cp.Height = 1;

            // if there is no curvature to be drawn for both x and y, we draw the rectangle plain
            if (cp.Width <= 0 && cp.Height <= 0)
            {
                this.DrawWithoutCurvature(g, rectangle, rectangleShadow);
                return;
            }

            // if there is full curvature present on both axle, we draw the rectangle using
            // FillEllipse and DrawEllipse. This will allways result in a perfect ellipse-shape.
            // The rest of this function will result in an even shape when the bitmap is of
            // a perfect square and the rectangle is small (in regard to the size of the bitmap,
            // the opaqueness is neglectible.
            if (cp.Width >= 1 && cp.Height >= 1)
            {
                // Full curvature on both axes uses the ellipse calls, giving an exact ellipse.
                this.DrawWithFullCurvature(g, rectangle, rectangleShadow);
                return;
            }

            // Every other mix, including full curvature on only one axis, goes through the
            // rounded-rectangle routine.
            this.DrawWithPartialCurvature(rectangle, rectangleShadow, cp);
        }

        private void DrawWithFullCurvature(Graphics g, RectangleF rectangle, RectangleF shadowRectangle)
        {
            // Shadow first, then fill, then outline, so each layer covers the one before.
            if (HasShadow)
            {
                using (var shadowBrush = CanvasBase.ShadowBrush.ToBrush())
                {
                    g.FillEllipse(shadowBrush, shadowRectangle);
                }
            }

            {
                var brush = (IsActive ? FirstBrush : CanvasBase.InActiveBrush).ToBrush(rectangle);
                try
                {
                    g.FillEllipse(brush, rectangle);
                }
                finally
                {
                    brush?.Dispose();
                }

                {
                    var pen = (IsActive ? FirstPen : CanvasBase.InActivePen).ToPen();
                    try
                    {
                        g.DrawEllipse(pen, rectangle);
                    }
                    finally
                    {
                        pen?.Dispose();
                    }
                }
            }
        }

        private void DrawWithoutCurvature(Graphics g, RectangleF rectangle, RectangleF shadowRectangle)
        {
            // Shadow first, then fill, then outline, so each layer covers the one before.
            if (HasShadow)
            {
                using (var shadowBrush = CanvasBase.ShadowBrush.ToBrush())
                {
                    g.FillRectangle(shadowBrush, shadowRectangle);
                }
            }

            {
                var brush = (IsActive ? FirstBrush : CanvasBase.InActiveBrush).ToBrush(rectangle);
                try
                {
                    g.FillRectangle(brush, rectangle);
                }
                finally
                {
                    brush?.Dispose();
                }

                {
                    var pen = (IsActive ? FirstPen : CanvasBase.InActivePen).ToPen();
                    try
                    {
                        g.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                    }
                    finally
                    {
                        pen?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Draws rectangle with partial curvature on both axis. Curvature property is represented by valie between 0-1.
        /// </summary>
        /// <param name="rectangle"></param>
        /// <param name="shadowRectangle"></param>
        /// <param name="curvatureSize"></param>
        private void DrawWithPartialCurvature(RectangleF rectangle, RectangleF shadowRectangle, SizeF curvatureSize)
        {
            if (HasShadow)
            {
                using (var shadowBrush = CanvasBase.ShadowBrush.ToBrush())
                {
                    using (var shadowPen = CanvasBase.ShadowPen.ToPen())
                    {
                        // The radius on each axis is half of the side times the curvature
                        // fraction. For example, width 80 with fraction 0.5 gives a radius of 20.
                        // The shadow is outlined with the shadow pen as well.
                        _bitmapCanvas.RoundedRectangle(shadowPen, shadowBrush, shadowRectangle.X, shadowRectangle.Y, shadowRectangle.Width, shadowRectangle.Height, (shadowRectangle.Width * curvatureSize.Width) / 2, (shadowRectangle.Height * curvatureSize.Height) / 2);
                    }
                }
            }
            {
                var brush = (IsActive ? FirstBrush : CanvasBase.InActiveBrush).ToBrush(rectangle);
                try
                {
                    var pen = (IsActive ? FirstPen : CanvasBase.InActivePen).ToPen();
                    try
                    {
                        // The same radius formula as the shadow is used here, so the two shapes
                        // match exactly apart from the offset.
                        _bitmapCanvas.RoundedRectangle(pen, brush, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, (rectangle.Width * curvatureSize.Width) / 2, (rectangle.Height * curvatureSize.Height) / 2);
                    }
                    finally
                    {
                        pen?.Dispose();
                    }
                }
                finally
                {
                    brush?.Dispose();
                }
            }
        }
    }
}
