/*
 * Stores a polygon as its own copy of a point sequence, with Position and Size holding its
 * bounding box. Setting Position shifts every point by the offset, and setting Size scales every
 * point about Position. The constructor registers the symbol on the canvas with one pen and one
 * brush.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// Base class for polygons (a sequence of points)
    /// </summary>
    [DebuggerDisplay("Polygon, Position = {Position}, Size = {Size}")]
    public abstract class PolygonSymbolBase : SymbolBase
    {
        private PointF[] _points;

        internal override PointF[] Points => this._points;

        public override PointF Position
        {
            get
            {
                return base.Position;
            }

            set
            {
                var movedR = new PointF(value.X - this.Position.X, value.Y - this.Position.Y);
                for (int i = 0; i < this._points.Length; i++)
                {
                    this._points[i] = new PointF(this._points[i].X + movedR.X, this._points[i].Y + movedR.Y);
                }

                base.Position = value;
            }
        }

        public override SizeF Size
        {
            get
            {
                return base.Size;
            }

            set
            {
                // Points scale about Position by the new-to-current size ratio, and an axis whose
                // current size is zero uses the factor 1.
                var size = new SizeF(this.Size.Width != 0 ? value.Width / this.Size.Width : 1, this.Size.Height != 0 ? value.Height / this.Size.Height : 1);
                for (int i = 0; i < this._points.Length; i++)
                {
                    this._points[i] = new PointF((this._points[i].X - this.Position.X) * size.Width + this.Position.X, (this._points[i].Y - this.Position.Y) * size.Height + this.Position.Y);
                }

                base.Size = value;
            }
        }

        internal PolygonSymbolBase(CanvasBase canvas, PointF[] points, PenInfo pen, BrushInfo brush)
            : base(canvas, PointF.Empty, SizeF.Empty, true)
        {
            // At least two points are required, otherwise ArgumentException is thrown.
            if (points == null || points.Length < 2)
            {
                throw new ArgumentException();
            }

            var bounds = new RectangleF(points[0], new Size(0, 0));
            for (int i = 1; i < points.Length; i++)
            {
                bounds = RectangleF.Union(bounds, new RectangleF(points[i], new SizeF(0, 0)));
            }

            // The base properties are set directly because the overrides would try to transform
            // the unassigned _points.
            base.Position = bounds.Location;
            base.Size = bounds.Size;

            this._points = (PointF[])points.Clone();

            this.Pens = new PenInfo[] { pen };
            this.Brushes = new BrushInfo[] { brush };
        }
    }
}
