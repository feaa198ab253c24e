/*
 * Builds and draws the cap figures placed at an end of an edge on a canvas. The constructor turns
 * size, symmetry, figure and line choices into pen and brush settings and calls SetFigure.
 * SetFigure caches an outline path and an optional fill path in local coordinates, with the tip at
 * (0,0) and the figure extending toward negative Y. Draw clones those templates, rotates them to
 * the direction given by two points and moves the tip onto an origin point, filling before
 * stroking. The short Draw overload creates and disposes its own pen and brush, while the long one
 * draws with objects owned by the caller. The templates are built only in the constructor and
 * reused for every draw.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.Utilities
{
    /// <summary>
    /// The produced image looks like this :
    /// - NOTHING   means no cap at this end of the edge
    /// - ARROW     means the shape "&lt;"
    /// - DIAMOND   means the shape &lt;&gt;
    /// </summary>
    internal class Arrowhead
    {
        /// <summary>
        /// SizeType picks the base length w used by every figure: SMALL 12, MEDIUM 18, BIG 24 (4, 6
        /// or 8 times a factor of 3); any other value keeps the MEDIUM length.
        /// </summary>
        internal enum SizeType : short { SMALL, MEDIUM, BIG }

        /// <summary>
        /// SymmetryType chooses which side of the local Y axis a figure covers: SYMMETRIC draws
        /// both halves, UNSYMMETRIC_START only the positive-X half and UNSYMMETRIC_END only the
        /// negative-X half, with different arc spans for the circle figures. Several figures add
        /// their centre spine only in the SYMMETRIC case.
        /// </summary>
        internal enum SymmetryType : short { SYMMETRIC, UNSYMMETRIC_START, UNSYMMETRIC_END }

        /// <summary>
        /// LineType sets the base outline width in the constructor: THIN 1, MEDIUM 3, THICK 5, each
        /// times the width factor; NONE removes the outline path so only the fill can show.
        /// </summary>
        internal enum LineType : short { THIN, MEDIUM, THICK, NONE }

        /// <summary>
        /// NOTHING has no branch in SetFigure, so it, like any value outside this list, leaves both
        /// paths null and Draw paints nothing.
        /// </summary>
        internal enum CapFigureType : short { NOTHING, ARROW, DOUBLEARROW, TRIANGLE, STROKEDTRIANGLE, DIAMOND, CIRCLE, STROKEDCIRCLE, DOUBLELINE, DOUBLELINEANDCIRCLE, REVERSEARROW, REVERSEARROWANDLINE, REVERSEARROWANDCIRCLE, DOUBLETRIANGLE, DOVETAIL, STROKEDDOVETAIL, STROKEDDOUBLETRIANGLE, OVERLAPDOUBLETRIANGLE, STROKEDOVERLAPDOUBLETRIANGLE, RHOMB, STROKEDRHOMB }

        /// <summary>
        /// Fill template in local coordinates, null for open stroke-only figures; Draw transforms
        /// clones of it and leaves this instance unchanged.
        /// </summary>
        private GraphicsPath _fillPath;
        /// <summary>
        /// Replaced in the constructor by a solid brush of the requested color.
        /// </summary>
        private BrushInfo _brushInfo = BrushInfo.Empty;
        /// <summary>
        /// Outline template in the same local coordinates; it can hold extra figures such as spines
        /// and bars that the fill lacks, and is null for NOTHING or LineType.NONE.
        /// </summary>
        private GraphicsPath _linePath;
        /// <summary>
        /// Width here is the value before Draw compresses it toward 3.
        /// </summary>
        private PenInfo _penInfo = PenInfo.Empty;

        /// <summary>
        /// Stores pen and brush settings, then builds both path templates through SetFigure.
        /// </summary>
        internal Arrowhead(SizeType sizeType, SymmetryType symmetryType, CapFigureType figureType, LineType lineType, Color penColor, float penWidthFactor, Color brushColor)
        {
            PenInfo penInfo = default;

            // A width factor of 0.1 or less, including zero and negatives, is treated as 1, so
            // THICK with factor 2 gives 10 and THICK with factor 0.05 gives 5.
            if (lineType == LineType.THICK)
            {
                penInfo.Width = 5f * (penWidthFactor > 0.1f ? penWidthFactor : 1f);
            }
            else if (lineType == LineType.MEDIUM)
            {
                penInfo.Width = 3f * (penWidthFactor > 0.1f ? penWidthFactor : 1f);
            }
            else if (lineType == LineType.THIN)
            {
                penInfo.Width = 1f * (penWidthFactor > 0.1f ? penWidthFactor : 1f);
            }
            else
            {
                // NONE leaves width 0, but the outline path is nulled below, so this width never
                // reaches a stroke.
                penInfo.Width = 0f;
            }

            penInfo.Color = penColor;
            penInfo.Style = DashStyle.Solid;

            _penInfo = penInfo;

            BrushInfo brushInfo = default;
            brushInfo.Color = brushColor;
            brushInfo.Type = BrushType.Solid;

            _brushInfo = brushInfo;

            SetFigure(sizeType, symmetryType, figureType);

            // Must run after SetFigure, which always assigns _linePath; nulling it here leaves
            // only the fill, so NONE combined with an open figure such as ARROW draws nothing at
            // all.
            if (lineType == LineType.NONE)
            {
                _linePath = null;
            }
        }

        /// <summary>
        /// Creates a temporary pen and brush from the stored settings, draws through the overload
        /// below, and disposes both afterwards. A brush is made only when there is a fill path, the
        /// brush info is not empty and its color is neither empty nor Color.Transparent; the pen
        /// follows the same rule against the outline path. A null pen or brush makes the overload
        /// skip that layer.
        /// </summary>
        internal void Draw(Graphics g, PointF origin, PointF directionStart, PointF directionEnd)
        {
            Pen linePen = null;
            SolidBrush fillBrush = null;

            if (_fillPath != null && !_brushInfo.IsEmpty)
            {
                if (!_brushInfo.Color.IsEmpty && _brushInfo.Color != Color.Transparent)
                {
                    fillBrush = new SolidBrush(_brushInfo.Color);
                }
            }

            // Because LineType.NONE nulls the outline path, no pen is ever created for it.
            if (_linePath != null && !_penInfo.IsEmpty)
            {
                if (!_penInfo.Color.IsEmpty && _penInfo.Color != Color.Transparent)
                {
                    linePen = new Pen(_penInfo.Color, _penInfo.Width);
                }
            }

            // The pen is local, so the width rewrite inside the overload affects no object held by
            // a caller.
            Draw(g, origin, directionStart, directionEnd, linePen, fillBrush);

            // Disposal is done here rather than in the overload, because the overload also serves
            // pens and brushes that it does not own.
            if (fillBrush != null)
            {
                fillBrush.Dispose();
            }

            if (linePen != null)
            {
                linePen.Dispose();
            }
        }

        /// <summary>
        /// Places the cached figure so that its local tip (0,0) lands on origin, rotated by the
        /// angle between the positive-Y unit vector (0,1) and directionEnd minus directionStart.
        /// Fills first, then strokes, so the outline sits on top of the fill. Pen and brush belong
        /// to the caller and are not disposed here; either may be null to skip that layer.
        /// </summary>
        internal void Draw(Graphics g, PointF origin, PointF directionStart, PointF directionEnd, Pen pen, Brush brush)
        {
            GraphicsPath path;
            Matrix matrix = new Matrix();

            // Only the direction of this vector matters; the length of the segment does not scale
            // the figure.
            float vectorElement0 = directionEnd.X - directionStart.X;
            float vectorElement1 = directionEnd.Y - directionStart.Y;

            float alpha = 0f;

            // Any exception from Vector2D.Angle is rethrown as ArgumentException with the original
            // as inner exception; the message names the expected cause, a zero-length direction
            // such as directionStart equal to directionEnd.
            try
            {
                alpha = Vector2D.Angle(new Vector2D(0, 1), new Vector2D(vectorElement0, vectorElement1));
            }
            catch (Exception exc)
            {
                throw new ArgumentException("Vector from directionEnd to directionStart must not be 0, 0.", exc);
            }

            // Matrix methods prepend by default, so points are translated first and rotated about
            // origin second. A local point p becomes origin + p and then turns about origin, which
            // equals rotating p about (0,0) and then placing it at origin. Example: with zero
            // rotation, local (0,-18) lands at (origin.X, origin.Y - 18).
            matrix.RotateAt(Vector2D.RadiandToDegree(alpha), origin);
            matrix.Translate(origin.X, origin.Y);

            if (_fillPath != null && brush != null)
            {
                // Cloning keeps _fillPath in local coordinates; transforming the template in place
                // would stack every draw's rotation and offset onto it.
                path = (GraphicsPath)_fillPath.Clone();
                path.Transform(matrix);

                g.FillPath(brush, path);

                path.Dispose();
            }

            // Stroking after filling keeps the outline visible over the fill.
            if (_linePath != null && pen != null)
            {
                path = (GraphicsPath)_linePath.Clone();
                path.Transform(matrix);

                // Width is compressed toward 3 as 3 + (w - 3) / 5, so 10 becomes 4.4, 5 becomes
                // 3.4 and 1 becomes 2.6. This writes to the caller's pen, and each call starts
                // from the pen's current width, so one pen reused across calls keeps moving toward
                // 3 (10, 4.4, 3.28).
                pen.Width = 3f + ((pen.Width - 3f) / 5f);

                g.DrawPath(pen, path);

                path.Dispose();
            }

            matrix.Dispose();
        }

        /// <summary>
        /// Rebuilds both templates for one figure. Each branch creates a new _linePath, then sets
        /// _fillPath to null for open strokes, to a clone of the outline for closed shapes, or to a
        /// separately built path for the circle of combined figures, and returns. Coordinates are
        /// multiples of w = arrowHeadWidth. Stroked variants take the fill clone before appending a
        /// spine, so the fill path holds only the shape.
        /// </summary>
        private void SetFigure(SizeType sizeType, SymmetryType symmetryType, CapFigureType figureType)
        {
            // w starts at the MEDIUM value 18; SMALL and BIG overwrite it below.
            float factor = 3f;
            float arrowHeadWidth = 6f * factor;

            if (sizeType == SizeType.SMALL)
            {
                arrowHeadWidth = 4f * factor;
            }

            if (sizeType == SizeType.BIG)
            {
                arrowHeadWidth = 8f * factor;
            }

            // ARROW is an open chevron with its apex at the tip and legs to (±w,−w). The symmetric
            // form adds a spine from just past the tip (y = 0.1) to (0,−w), while each one-sided
            // form replaces the missing leg with the axis segment from (0,0) to (0,−w). There is
            // no fill.
            if (figureType == CapFigureType.ARROW)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, 0.1f), new PointF(0f, -arrowHeadWidth) });
                }

                _fillPath = null;
                return;
            }

            // DOUBLEARROW adds a second chevron 0.7w behind the first, with its apex at (0,−0.7w)
            // and legs to y = −1.7w; with w = 18 that apex sits at y = −12.6 and the legs end at
            // −30.6. The symmetric spine runs from y = 0.1 to −1.7w.
            if (figureType == CapFigureType.DOUBLEARROW)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth * 1.7f), new PointF(0f, -arrowHeadWidth * 0.7f), new PointF(0f, -arrowHeadWidth * 1.7f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth * 1.7f), new PointF(0f, -arrowHeadWidth * 0.7f), new PointF(0f, -arrowHeadWidth * 1.7f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth * 1.7f), new PointF(0f, -arrowHeadWidth * 0.7f), new PointF(arrowHeadWidth, -arrowHeadWidth * 1.7f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, 0.1f), new PointF(0f, -arrowHeadWidth * 1.7f) });
                }

                _fillPath = null;
                return;
            }

            // For TRIANGLE the points start and end at (0,−w), the middle of the base, so the
            // polyline closes visually without CloseFigure; the symmetric form runs base-left,
            // tip, base-right. The fill is an exact clone, and FillPath closes figures on its own.
            if (figureType == CapFigureType.TRIANGLE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();
                return;
            }

            // STROKEDTRIANGLE uses the same triangle, but the symmetric form appends a spine from
            // (0,−0.9w) to (0,0.1) after cloning, so the stroke crosses the shape while the fill
            // path holds only the triangle.
            if (figureType == CapFigureType.STROKEDTRIANGLE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();

                if (symmetryType == SymmetryType.SYMMETRIC)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.9f), new PointF(0f, 0.1f) });
                }

                return;
            }

            // DIAMOND is a rhombus whose diagonals are w along the axis and 2w across, widest at y
            // = −w/2. One-sided forms start on the axis at (0,−w/2), go to the back point, the
            // side point and the tip, and return; with w = 18 this is (0,−9), (0,−18), (18,−9),
            // (0,0), (0,−9). The fill is a clone.
            if (figureType == CapFigureType.DIAMOND)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth / 2f), new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth / 2f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth / 2f), new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth / 2f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, -arrowHeadWidth) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();
                return;
            }

            // The bounding box (−w, −2w, 2w, 2w) gives a circle of radius w centred at (0,−w) that
            // touches the tip at (0,0). Arc angles follow GDI+, with 0° along +X and positive
            // sweeps running clockwise on screen. START traces 90° from the top of the circle at
            // −90°, and END traces 270° from the tip at 90°.
            if (figureType == CapFigureType.CIRCLE)
            {
                _linePath = new GraphicsPath();
                _linePath.StartFigure();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 2f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), -90f, 90f);
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 2f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), 90f, 270f);
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddEllipse(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 2f, arrowHeadWidth * 2f, arrowHeadWidth * 2f));
                }

                _fillPath = (GraphicsPath)_linePath.Clone();
                return;
            }

            // STROKEDCIRCLE is the same as CIRCLE, but the symmetric form adds the diameter from
            // (0,−2w) to the tip after the fill clone.
            if (figureType == CapFigureType.STROKEDCIRCLE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 2f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), -90f, 90f);
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 2f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), 90f, 270f);
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddEllipse(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 2f, arrowHeadWidth * 2f, arrowHeadWidth * 2f));
                }

                _fillPath = (GraphicsPath)_linePath.Clone();

                if (symmetryType == SymmetryType.SYMMETRIC)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(0f, 0f) });
                }

                return;
            }

            // DOUBLELINE draws two crossbars at y = −w/2 and y = −w, spanning −w to w when
            // symmetric and one half otherwise. A spine from (0,−w) to the tip is added for every
            // symmetry. There is no fill.
            if (figureType == CapFigureType.DOUBLELINE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, -arrowHeadWidth / 2f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, -arrowHeadWidth / 2f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(arrowHeadWidth, -arrowHeadWidth / 2f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth) });
                }

                _linePath.StartFigure();
                _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });

                _fillPath = null;
                return;
            }

            // For DOUBLELINEANDCIRCLE the outline and fill are built side by side, and only the
            // circle or arc goes into the fill. The box (−w, −3.5w, 2w, 2w) centres the circle at
            // (0,−2.5w) and spans y = −3.5w to −1.5w; with w = 18 that is −63 to −27, beyond the
            // bars at −9 and −18.
            if (figureType == CapFigureType.DOUBLELINEANDCIRCLE)
            {
                _linePath = new GraphicsPath();
                _fillPath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, -arrowHeadWidth / 2f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), -90f, 90f);
                    _fillPath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), -90f, 90f);
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(0f, -arrowHeadWidth / 2f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), 90f, 270f);
                    _fillPath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), 90f, 270f);
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth / 2f), new PointF(arrowHeadWidth, -arrowHeadWidth / 2f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddEllipse(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f));
                    _fillPath.AddEllipse(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f));
                }

                // This spine runs from the circle's near edge at y = −1.5w down to the tip,
                // crossing both bars, for every symmetry.
                _linePath.StartFigure();
                _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(0f, 0f) });

                return;
            }

            // REVERSEARROW is a chevron opening toward the tip: legs from (±w,0) meet at (0,−w).
            // One-sided forms return down the axis to (0,0), and the symmetric form adds that
            // segment as a separate figure.
            if (figureType == CapFigureType.REVERSEARROW)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                }

                _fillPath = null;
                return;
            }

            // REVERSEARROWANDLINE is REVERSEARROW plus a crossbar at the apex height y = −w, full
            // width when symmetric and one side otherwise.
            if (figureType == CapFigureType.REVERSEARROWANDLINE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth) });
                }

                _fillPath = null;
                return;
            }

            // REVERSEARROWANDCIRCLE combines the reverse chevron with the same circle as
            // DOUBLELINEANDCIRCLE, and the fill holds only the circle or arc. The symmetric form
            // draws a spine to −1.2w. The spine added at the end for every symmetry runs from
            // −1.5w to the tip and covers that one.
            if (figureType == CapFigureType.REVERSEARROWANDCIRCLE)
            {
                _linePath = new GraphicsPath();
                _fillPath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), -90f, 90f);
                    _fillPath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), -90f, 90f);
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(0f, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), 90f, 270f);
                    _fillPath.AddArc(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f), 90f, 270f);
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(-arrowHeadWidth, 0f), new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.2f), new PointF(0f, 0f) });
                    _linePath.StartFigure();
                    _linePath.AddEllipse(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f));
                    _fillPath.AddEllipse(new RectangleF(-arrowHeadWidth, -arrowHeadWidth * 3.5f, arrowHeadWidth * 2f, arrowHeadWidth * 2f));
                }

                _linePath.StartFigure();
                _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(0f, 0f) });

                return;
            }

            // DOUBLETRIANGLE draws two equal triangles in a row. The first runs from the tip to a
            // base at y = −w; the second has its tip on that base at (0,−w) and its base at y =
            // −2w. Both figures go into the fill clone.
            if (figureType == CapFigureType.DOUBLETRIANGLE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(arrowHeadWidth, -arrowHeadWidth * 2f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 2f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 2f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 2f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 2f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(arrowHeadWidth, -arrowHeadWidth * 2f), new PointF(0f, -arrowHeadWidth * 2f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();
                return;
            }

            // STROKEDDOUBLETRIANGLE uses the same pair; after cloning, the symmetric form appends
            // a spine from (0,−2w) through both triangles to the tip.
            if (figureType == CapFigureType.STROKEDDOUBLETRIANGLE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(arrowHeadWidth, -arrowHeadWidth * 2f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 2f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines((new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) }));
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 2f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 2f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 2), new PointF(0f, -arrowHeadWidth * 1f), new PointF(arrowHeadWidth, -arrowHeadWidth * 2f), new PointF(0f, -arrowHeadWidth * 2f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();

                if (symmetryType == SymmetryType.SYMMETRIC)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(0f, 0f) });
                }

                return;
            }

            // In OVERLAPDOUBLETRIANGLE the second figure is a trapezoid between y = −w and y =
            // −1.5w, with half-width 0.5w at the near edge and w at the far edge; with w = 18 it
            // runs from (±9,−18) to (±18,−27). Its sides have the same slope as the first
            // triangle's, so it is the part of a triangle with apex at (0,−0.5w) that lies beyond
            // the first triangle's base.
            if (figureType == CapFigureType.OVERLAPDOUBLETRIANGLE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1.5f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1.5f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(0f, -arrowHeadWidth * 1.5f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();
                return;
            }

            // STROKEDOVERLAPDOUBLETRIANGLE uses the same shapes; after cloning, the symmetric form
            // adds a spine from (0,−1.5w) to the tip.
            if (figureType == CapFigureType.STROKEDOVERLAPDOUBLETRIANGLE)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1.5f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1f), new PointF(0f, -arrowHeadWidth * 1.5f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth) });
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(-arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(arrowHeadWidth * 0.5f, -arrowHeadWidth * 1f), new PointF(arrowHeadWidth, -arrowHeadWidth * 1.5f), new PointF(0f, -arrowHeadWidth * 1.5f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();

                if (symmetryType == SymmetryType.SYMMETRIC)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 1.5f), new PointF(0f, 0f) });
                }

                return;
            }

            // DOVETAIL is a notched head: from the tip the sides run to the back corners (±w,−w)
            // and then inward to the notch at (0,−0.5w). With w = 18 the notch sits at y = −9 and
            // the corners at y = −18.
            if (figureType == CapFigureType.DOVETAIL)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.5f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth * 0.5f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth * 0.5f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 0.5f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();

                // This segment is added after cloning, for every symmetry, and runs from (0,−w) to
                // the notch, so it passes only through the notch and not through the filled body.
                _linePath.StartFigure();
                _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 0.5f) });

                return;
            }

            // STROKEDDOVETAIL uses the same shape, but the spine added after cloning runs from
            // (0,−w) to (0,0.2), across the whole head, for every symmetry.
            if (figureType == CapFigureType.STROKEDDOVETAIL)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.5f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth * 0.5f) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth * 0.5f) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.5f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 0.5f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();

                _linePath.StartFigure();
                _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, 0.2f) });

                return;
            }

            // RHOMB is a square turned 45°, 2w long and 2w wide, running from the tip to the back
            // point (0,−2w) with side points at (±w,−w); it is twice the length of DIAMOND.
            // One-sided forms start at the centre (0,−w).
            if (figureType == CapFigureType.RHOMB)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 2f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 2f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();
                return;
            }

            // STROKEDRHOMB uses the same rhomb. After cloning, a spine from (0,−0.9w) to (0,0.1)
            // is added for every symmetry and covers only the front half of the shape.
            if (figureType == CapFigureType.STROKEDRHOMB)
            {
                _linePath = new GraphicsPath();

                if (symmetryType == SymmetryType.UNSYMMETRIC_START)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 2f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else if (symmetryType == SymmetryType.UNSYMMETRIC_END)
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(0f, -arrowHeadWidth) });
                }
                else
                {
                    _linePath.StartFigure();
                    _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 2f), new PointF(-arrowHeadWidth, -arrowHeadWidth), new PointF(0f, 0f), new PointF(arrowHeadWidth, -arrowHeadWidth), new PointF(0f, -arrowHeadWidth * 2f) });
                }

                _fillPath = (GraphicsPath)_linePath.Clone();

                _linePath.StartFigure();
                _linePath.AddLines(new PointF[] { new PointF(0f, -arrowHeadWidth * 0.9f), new PointF(0f, 0.1f) });

                return;
            }

            // Reached only for NOTHING or a value with no branch; both templates become null, so
            // Draw paints nothing and the constructor's NONE handling has nothing to remove.
            _linePath = null;
            _fillPath = null;
        }
    }
}
