/*
 * A rectangle symbol defined only by its position and size, registered on the canvas with one pen,
 * one brush and a curvature size stored as given.
 */
using System.Drawing;
using System.Diagnostics;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// Base class for rectangles
    /// </summary>
    [DebuggerDisplay("Rectangle, Position = {Position}, Size = {Size}, CurvatureSize = {_curvatureSize}")]
    public abstract class RectangleSymbolBase : SymbolBase
    {
        /// <summary>
        /// Scaling of corner rounding of this rectangle
        /// </summary>
        protected internal SizeF CurvatureSize { get; }

        /// <summary>
        /// Returns a new empty array on each call, because the geometry comes from Position and
        /// Size.
        /// </summary>
        internal override PointF[] Points => new PointF[0];

        internal RectangleSymbolBase(CanvasBase canvas, PointF position, SizeF size, SizeF curvatureSize, PenInfo pen, BrushInfo brush)
            : base(canvas, position, size, true)
        {
            this.CurvatureSize = curvatureSize;
            this.Pens = new PenInfo[] { pen };
            this.Brushes = new BrushInfo[] { brush };
        }
    }
}
