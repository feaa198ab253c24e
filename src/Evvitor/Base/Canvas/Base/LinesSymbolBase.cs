/*
 * Stores a line as its own copy of a point sequence and keeps it in step with the bounding box
 * held as Position and Size: moving the symbol shifts every point, resizing scales every point
 * about Position. CalculateCurvedPath produces a drawable path by walking the points and, at each
 * corner, swapping the corner point for an entry point, four in-between points and an exit point,
 * with the entry and exit placed by CalculateIntermediates. TryDetermineAdjacentSymbolBounds
 * resolves the shape stored in Tag and looks up the canvas symbols of its first source and first
 * target shapes by primary key. The constructor needs at least two points and sets default
 * arrowhead colours from the pen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// Base class for lines (a sequence of points)
    /// </summary>
    [DebuggerDisplay("Lines, Position = {Position}, Size = {Size}")]
    public abstract class LinesSymbolBase : SymbolBase
    {
        /// <summary>
        /// Private copy of the points in canvas coordinates, first point is the start, last the
        /// end; assigned only by the constructor, after the base constructor has run.
        /// </summary>
        private PointF[] _points;
        /// <summary>
        /// Corner rounding per axis, kept in the range 0 to 1 by the Rounding setter and scaled by
        /// 100 in CalculateCurvedPath.
        /// </summary>
        private SizeF _rounding;

        /// <summary>
        /// Calculates the points of the path with rounded corners
        /// </summary>
        /// <param name="origPoints"></param>
        /// <param name="rounding"></param>
        /// <returns></returns>
        internal List<PointF> CalculateCurvedPath(PointF[] origPoints, SizeF rounding)
        {
            var path = new List<PointF>();
            // An empty input gives an empty path, while a single point gives a one-point path
            // because the loop below never runs.
            if (origPoints.Count() == 0)
            {
                return path;
            }

            // previous2 is the last point appended to the path, so the next corner's entry point
            // is clamped against a rounded exit point rather than the original corner.
            PointF previous2 = new PointF(0, 0);
            previous2 = origPoints[0];
            path.Add(previous2);
            for (int i = 1; i < origPoints.Length; i++)
            {
                // Consecutive duplicate points are skipped without changing previous2, so a
                // repeated point cannot form a zero-length corner.
                if (origPoints[i - 1].X == origPoints[i].X && origPoints[i - 1].Y == origPoints[i].Y)
                    continue;

                // The final point has no successor and is always appended unchanged by the else
                // branch below.
                if (i < origPoints.Length - 1)
                {
                    // A corner is rounded only when the previous and next points differ on both
                    // axes; if they share an X or a Y, the point lies on a straight horizontal or
                    // vertical run and is kept as is.
                    if (origPoints[i - 1].X != origPoints[i + 1].X && origPoints[i - 1].Y != origPoints[i + 1].Y)
                    {
                        // Rounding is a 0 to 1 fraction scaled to canvas units, so the default
                        // 0.25 gives a 25 by 25 rounding.
                        var roundingCalc = new SizeF(rounding.Width * 100, rounding.Height * 100);
                        // When the following segment is vertical and half the horizontal span is
                        // smaller than the rounding, the width is cut to half this segment's
                        // horizontal length so two consecutive corners share the run. Example:
                        // points (0,0), (0,50), (30,50), (30,100) at i = 1 give 30 / 2 = 15 < 25,
                        // so the width becomes 15 and the rounding is 15 by 25.
                        if (i < origPoints.Length - 2 && origPoints[i + 1].X == origPoints[i + 2].X && Math.Abs(origPoints[i + 1].X - origPoints[i - 1].X) / 2 < roundingCalc.Width)
                        {
                            roundingCalc.Width = Math.Abs(origPoints[i + 1].X - origPoints[i].X) / 2;
                        }

                        // Same shortening on the Y axis when the following segment is horizontal.
                        if (i < origPoints.Length - 2 && origPoints[i + 1].Y == origPoints[i + 2].Y && Math.Abs(origPoints[i + 1].Y - origPoints[i - 1].Y) / 2 < roundingCalc.Height)
                        {
                            roundingCalc.Height = Math.Abs(origPoints[i + 1].Y - origPoints[i].Y) / 2;
                        }

                        // Continuing the example, previous (0,0), corner (0,50), next (30,50) with
                        // rounding 15 by 25 give entry (0,25) and exit (15,50).
                        var intermediates = CalculateIntermediates(previous2, origPoints[i], origPoints[i + 1], roundingCalc);
                        // The entry point is skipped when it coincides with previous2, which
                        // happens when the incoming segment is no longer than the rounding and the
                        // entry is clamped onto the previous point.
                        if (previous2.X != intermediates[0].X || previous2.Y != intermediates[0].Y)
                        {
                            path.Add(intermediates[0]);
                        }

                        // The fraction table is chosen by whether the outgoing segment is steeper
                        // than it is wide. In the example the outgoing segment is horizontal, so
                        // the else branch moves Y first and X later: from (0,25) to (15,50) it
                        // yields about (0.75,32.75), (2.85,39.75), (6.15,45.25) and (10.35,48.75).
                        if (Math.Abs(origPoints[i].X - origPoints[i + 1].X) < Math.Abs(origPoints[i].Y - origPoints[i + 1].Y))
                        {
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.31f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.05f));
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.59f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.19f));
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.81f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.41f));
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.95f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.69f));
                        }
                        else
                        {
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.05f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.31f));
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.19f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.59f));
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.41f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.81f));
                            path.Add(new PointF(intermediates[0].X + (intermediates[1].X - intermediates[0].X) * 0.69f, intermediates[0].Y + (intermediates[1].Y - intermediates[0].Y) * 0.95f));
                        }

                        // The exit point becomes previous2, so the next corner's entry point is
                        // measured from it.
                        path.Add(intermediates[1]);
                        previous2 = intermediates[1];
                    }
                    else
                    {
                        // A point on a straight run is kept and becomes the reference for the next
                        // corner.
                        path.Add(origPoints[i]);
                        previous2 = origPoints[i];
                    }
                }
                else
                {
                    path.Add(origPoints[i]);
                    previous2 = origPoints[i];
                }
            }

            return path;
        }

        /// <summary>
        /// Calculates intermediate points for a corner
        /// </summary>
        /// <param name="previous"></param>
        /// <param name="current"></param>
        /// <param name="next"></param>
        /// <param name="rounding"></param>
        /// <returns></returns>
        private PointF[] CalculateIntermediates(PointF previous, PointF current, PointF next, SizeF rounding)
        {
            // Both points start at the corner, and an axis moves only when the neighbouring point
            // differs on that axis.
            var res = new PointF[2] { current, current };
            res[0].X = current.X;
            res[0].Y = current.Y;
            res[1].X = current.X;
            res[1].Y = current.Y;

            // calculate actual points
            if (previous.X < current.X)
            {
                // Math.Max and Math.Min clamp the entry point so it never goes back past the
                // previous point when the incoming segment is shorter than the rounding.
                res[0].X = Math.Max(previous.X, current.X - rounding.Width);
            }
            else if (previous.X > current.X)
            {
                res[0].X = Math.Min(previous.X, current.X + rounding.Width);
            }

            if (previous.Y < current.Y)
            {
                res[0].Y = Math.Max(previous.Y, current.Y - rounding.Height);
            }
            else if (previous.Y > current.Y)
            {
                res[0].Y = Math.Min(previous.Y, current.Y + rounding.Height);
            }

            // The exit point moves from the corner toward the next point by the rounding and is
            // clamped so it never overshoots the next point.
            if (current.X < next.X)
            {
                res[1].X = Math.Min(current.X + rounding.Width, next.X);
            }
            else if (current.X > next.X)
            {
                res[1].X = Math.Max(current.X - rounding.Width, next.X);
            }

            if (current.Y < next.Y)
            {
                res[1].Y = Math.Min(current.Y + rounding.Height, next.Y);
            }
            else if (current.Y > next.Y)
            {
                res[1].Y = Math.Max(current.Y - rounding.Height, next.Y);
            }

            return res;
        }

        /// <summary>
        /// Determines the bounds of the source and the target symbol of this connection, if the corresponding properties are properly implemented
        /// </summary>
        /// <param name="sourceSymbolBounds"></param>
        /// <param name="targetSymbolBounds"></param>
        internal void TryDetermineAdjacentSymbolBounds(out RectangleF sourceSymbolBounds, out RectangleF targetSymbolBounds)
        {
            // Both results stay RectangleF.Empty whenever the tag, its shape or a matching symbol
            // cannot be found.
            sourceSymbolBounds = RectangleF.Empty;
            targetSymbolBounds = RectangleF.Empty;

            if (this.Tag != null)
            {
                // The tag may hold the shape directly or a proxy, in which case the proxy's
                // original shape is used.
                var cxnShape = this.Tag as IShape ?? (this.Tag as IShapeProxy)?.OriginalShape;

                if (cxnShape != null)
                {
                    // determine source and target symbols using adjacent shapes
                    var sourceSymbol = this.FindSymbolOfShape(cxnShape.GetSourceShapes().FirstOrDefault());
                    // Only the first source shape and the first target shape are considered, and
                    // the bounds come from the matching symbol's Position and Size.
                    if (sourceSymbol != null)
                        sourceSymbolBounds = new RectangleF(sourceSymbol.Position, sourceSymbol.Size);

                    var targetSymbol = this.FindSymbolOfShape(cxnShape.GetTargetShapes().FirstOrDefault());
                    if (targetSymbol != null)
                        targetSymbolBounds = new RectangleF(targetSymbol.Position, targetSymbol.Size);
                }
            }
        }

        /// <summary>
        /// Finds the symbol of the canvas whose shape has the primary key of the given shape
        /// </summary>
        /// <param name="shape"></param>
        /// <returns></returns>
        private ISymbol FindSymbolOfShape(IShape shape)
        {
            // A null shape gives null, which covers connections that have no source or target
            // shape.
            if (shape == null)
            {
                return null;
            }

            // Linear scan of every canvas symbol; the first one whose tag resolves to a shape with
            // an equal primary key wins.
            foreach (var symbol in this.Canvas.Symbols)
            {
                var symbolShape = symbol.Tag as IShape ?? (symbol.Tag as IShapeProxy)?.OriginalShape;
                if (symbolShape != null && symbolShape.PrimaryKey.Equals(shape.PrimaryKey))
                {
                    return symbol;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the points of the corners of the line
        /// </summary>
        public IEnumerable<PointF> CornerPoints
        {
            get
            {
                // Corners are every point except the first and the last, read lazily from the
                // current points when enumerated; two-point lines yield nothing.
                if (this.IsLineWithCorners)
                {
                    for (int i = 1; i < this._points.Length - 1; i++)
                    {
                        yield return this._points[i];
                    }
                }
            }
        }

        internal string CxnShapeId { get; }

        /// <summary>
        /// Gets the end point of the line
        /// </summary>
        public PointF EndPoint
        {
            get
            {
                if (this._points != null)
                {
                    return this._points.LastOrDefault();
                }

                return PointF.Empty;
            }
        }

        /// <summary>
        /// Indicates if the line contains corners
        /// </summary>
        public bool IsLineWithCorners => this._points != null && this._points.Length > 2;

        /// <summary>
        /// Properties for the second arrow head
        /// </summary>
        protected internal ArrowheadInfo? EndArrow { get; }

        /// <summary>
        /// Returns the internal array itself, so changes made through it also change this symbol's
        /// geometry.
        /// </summary>
        internal override PointF[] Points => this._points;

        public override PointF Position
        {
            get
            {
                return base.Position;
            }

            set
            {
                // The offset is taken from the current position before base.Position is updated.
                // Example: moving from (10,10) to (15,8) shifts every point by (5,-2). The change
                // event is raised only after the points have moved.
                var movedR = new PointF(value.X - this.Position.X, value.Y - this.Position.Y);
                for (int i = 0; i < this._points.Length; i++)
                {
                    this._points[i] = new PointF(this._points[i].X + movedR.X, this._points[i].Y + movedR.Y);
                }

                base.Position = value;
            }
        }

        /// <summary>
        /// Rounding of corners
        /// </summary>
        public SizeF Rounding
        {
            get
            {
                return this._rounding;
            }

            set
            {
                this._rounding = value;

                // Each axis is clamped on its own, so (1.5, -0.2) is stored as (1, 0).
                if (this._rounding.Width < 0)
                {
                    this._rounding.Width = 0;
                }

                if (this._rounding.Width > 1)
                {
                    this._rounding.Width = 1;
                }

                if (this._rounding.Height < 0)
                {
                    this._rounding.Height = 0;
                }

                if (this._rounding.Height > 1)
                {
                    this._rounding.Height = 1;
                }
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
                // Each point is scaled about Position by the ratio of the new size to the current
                // size, read before base.Size is replaced. Example: a width going from 40 to 80
                // moves a point 10 to the right of Position to 20. A current size of zero on an
                // axis uses the factor 1, so a flat line is not scaled on that axis.
                var size = new SizeF(this.Size.Width != 0 ? value.Width / this.Size.Width : 1, this.Size.Height != 0 ? value.Height / this.Size.Height : 1);
                for (int i = 0; i < this._points.Length; i++)
                {
                    this._points[i] = new PointF((this._points[i].X - this.Position.X) * size.Width + this.Position.X, (this._points[i].Y - this.Position.Y) * size.Height + this.Position.Y);
                }

                base.Size = value;
            }
        }

        /// <summary>
        /// Gets the start point of the line
        /// </summary>
        public PointF StartPoint
        {
            get
            {
                if (this._points != null)
                {
                    return this._points.FirstOrDefault();
                }

                return PointF.Empty;
            }
        }

        /// <summary>
        /// Properties for the first arrow head
        /// </summary>
        protected internal ArrowheadInfo? StartArrow { get; }

        /// <summary>
        /// Constructs a new instance
        /// </summary>
        /// <param name="canvas">Parent canvas</param>
        /// <param name="points">Array containing points where the earlier points  are the start poits and the latter ones are the end points</param>
        /// <param name="pen">Pen information</param>
        /// <param name="startArrow">Arrow head information of the first arrow head (if any)</param>
        /// <param name="endArrow">Arrow head information of the second arrow head (if any)</param>
        /// <param name="cxnShapeId">ID of related shape</param>
        internal LinesSymbolBase(CanvasBase canvas, PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId)
            : base(canvas, PointF.Empty, SizeF.Empty, true)
        {
            // At least two points are required, and null or a shorter array throws
            // ArgumentException.
            if (points == null || points.Length < 2)
            {
                throw new ArgumentException();
            }

            // The bounding box is the union of zero-size rectangles at every point. Example:
            // (0,0), (10,5) and (4,-3) give location (0,-3) and size 10 by 8.
            var bounds = new RectangleF(points[0], new Size(0, 0));
            for (int i = 1; i < points.Length; i++)
            {
                bounds = RectangleF.Union(bounds, new RectangleF(points[i], new SizeF(0, 0)));
            }

            // The base properties are set directly, because the overridden setters would transform
            // _points, which is still unassigned at this point.
            base.Position = bounds.Location;
            base.Size = bounds.Size;

            // The caller's array is cloned, so later moves and resizes do not change it.
            this._points = (PointF[])points.Clone();

            this.Pens = new PenInfo[] { pen };

            // The line pen colour is the fallback for arrowhead pen and brush colours that are
            // left empty.
            this.StartArrow = this.SanitizeArrowheadColors(startArrow, pen.Color);
            this.EndArrow = this.SanitizeArrowheadColors(endArrow, pen.Color);

            // Default rounding of 0.25 per axis, set on the field directly.
            this._rounding = new SizeF(0.25f, 0.25f);

            this.CxnShapeId = cxnShapeId;
        }

        /// <summary>
        /// Must set brushes information so that empty brush info isn't provided
        /// </summary>
        /// <param name="arrowhead"></param>
        /// <param name="fallbackPenColor"></param>
        /// <returns></returns>
        private ArrowheadInfo? SanitizeArrowheadColors(ArrowheadInfo? arrowhead, Color fallbackPenColor)
        {
            // A missing arrowhead stays missing.
            if (arrowhead == null)
            {
                return null;
            }

            var origAH = arrowhead.Value;
            var origPen = origAH.Pen;
            // An arrowhead with an empty pen is returned unchanged, including its brush.
            if (origPen.IsEmpty)
            {
                return arrowhead;
            }

            // An empty pen colour takes the fallback, and the changed pen is written back into the
            // arrowhead.
            if (origPen.Color.IsEmpty)
            {
                origPen.Color = fallbackPenColor;
                origAH.Pen = origPen;

                if (origAH.Brush.IsEmpty || origAH.Brush.Color.IsEmpty)
                {
                    var brush = origAH.Brush;
                    brush.Color = fallbackPenColor;
                    origAH.Brush = brush;
                }
            }

            // An empty brush, or one without a colour, gets the fallback colour.
            if (origAH.Brush.IsEmpty || origAH.Brush.Color.IsEmpty)
            {
                var brush = origAH.Brush;
                brush.Color = fallbackPenColor;
                origAH.Brush = brush;
            }

            return origAH;
        }
    }
}
