using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.BitmapCanvas;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    /// <summary>
    /// The bitmap path shaope element.
    /// </summary>
    internal class BitmapPathShapeElement : PathShapeElementBase
    {
        #region Instance Data

        /// <summary>
        /// The <see cref="BitmapCanvas"/> we are drawn upon.
        /// </summary>
        private BitmapCanvas _bitmapCanvas;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="BitmapPathShapeElement"/> class.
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
        public BitmapPathShapeElement(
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

            float originX, originY, tailX, tailY;
            // An empty rectangle means the element's own origin and tail are used. Otherwise the
            // rectangle's Width and Height are passed in the tail slots, not its right and bottom
            // edges.
            if (shapeDimension == RectangleF.Empty)
            {
                originX = OriginX;
                originY = OriginY;
                tailX = TailX;
                tailY = TailY;
            }
            else
            {
                originX = shapeDimension.X;
                originY = shapeDimension.Y;
                tailX = shapeDimension.Width;
                tailY = shapeDimension.Height;
            }

            // Winding fill mode fills overlapping or self-crossing figures as one solid region
            // instead of alternating holes.
            var gp = new GraphicsPath(FillMode.Winding);    // Create a new graph into which our figure will be represented
            PointF lastPoint = new PointF();                // There is no last point yet
            char lastPathChar = '\0';                       // There is no command yet
            PointF lastPtForS = PointF.Empty;               // There is no previousCurvePoint yet
            PointF firstPoint = PointF.Empty;               // There is no first point yet
            foreach (string partialPath in _partialPaths)
            {
                #region Get the partial path type and the points list

                // Each partial path must start with one command letter, followed by its
                // coordinates. An empty entry would throw here.
                char partialPathType = partialPath[0];      // The first character specifies which path should be drawn
                // Splitting on both commas and spaces and dropping empty tokens means "10, 20" and
                // "10,20" both give two tokens.
                string[] partialPointListAsText = partialPath.Substring(1).Split(new[] { ',', ' ' }).Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
                // Tokens pair up into points. For example, 5 tokens give (5 + 1) / 2 = 3 points,
                // and the last point has only an X.
                FormulaPoint[] formulaPoints = new FormulaPoint[(partialPointListAsText.Count() + 1) / 2];
                bool singlePointCommand = false;
                for (int intFormulaPointListIndex = 0; intFormulaPointListIndex < partialPointListAsText.Count(); intFormulaPointListIndex += 2)
                {
                    // A trailing odd token becomes a point with an empty Y and marks the command
                    // as single-value. H and V need this form, while M, L, C and S ignore it.
                    if (partialPointListAsText.Count() == intFormulaPointListIndex + 1)
                    {
                        formulaPoints[intFormulaPointListIndex / 2] = new FormulaPoint(partialPointListAsText[intFormulaPointListIndex], string.Empty);
                        singlePointCommand = true;
                    }
                    else
                    {
                        formulaPoints[intFormulaPointListIndex / 2] = new FormulaPoint(partialPointListAsText[intFormulaPointListIndex], partialPointListAsText[intFormulaPointListIndex + 1]);
                    }
                }

                PointF[] partialPointList = FormulaPoint.ToPointFArray(formulaPoints, originX, originY, tailX, tailY, 1);

                #endregion

                switch (partialPathType)
                {
                    case 'M':
                        {
                            if (!singlePointCommand)
                            {
                                // M only moves the current point and adds nothing to the path. Its
                                // point is remembered as the figure start for Z.
                                lastPoint = partialPointList[0];
                                // PointF.Empty doubles as "no figure start yet", so a figure
                                // beginning at (0,0) is treated as unset.
                                if (firstPoint == PointF.Empty)
                                    firstPoint = partialPointList[0];
                            }
                            break;
                        }
                    case 'L':
                        {
                            if (!singlePointCommand)
                            {
                                // The line starts at the current point, which is (0,0) if no M
                                // came before.
                                gp.AddLine(lastPoint, partialPointList[0]);
                                lastPoint = partialPointList[0];
                                if (firstPoint == PointF.Empty)
                                    firstPoint = partialPointList[0];
                            }
                            break;
                        }
                    case 'H':
                        {
                            if (singlePointCommand)
                            {
                                gp.AddLine(lastPoint, new PointF(partialPointList[0].X, lastPoint.Y));
                                lastPoint = new PointF(partialPointList[0].X, lastPoint.Y);
                            }
                            break;
                        }
                    case 'V':
                        {
                            if (singlePointCommand)
                            {
                                gp.AddLine(lastPoint, new PointF(lastPoint.X, partialPointList[0].X));
                                lastPoint = new PointF(lastPoint.X, partialPointList[0].X);
                            }
                            break;
                        }
                    case 'C':
                        {
                            // C needs exactly three points: two control points and the end point.
                            // The second control point is kept so a following S can mirror it.
                            if (!singlePointCommand && partialPointList.Count() == 3)
                            {
                                gp.AddBezier(lastPoint, partialPointList[0], partialPointList[1], partialPointList[2]);
                                lastPtForS = partialPointList[1];
                                lastPoint = partialPointList[2];
                            }
                            break;
                        }
                    case 'S':
                        {
                            if (!singlePointCommand && partialPointList.Count() == 2)
                            {
                                // Create a shortcut to the connecting/"bottom" curve point of the start point
                                PointF tmpPt = PointF.Add(lastPoint, new SizeF(PointF.Subtract(lastPoint, new SizeF(lastPtForS))));

                                // Mirroring only applies after a curve. After anything else, the
                                // first control point coincides with the current point.
                                if (lastPathChar == 'C' || lastPathChar == 'S')
                                    // If the linebefore that point a curving line we will just pick the connecting point
                                    gp.AddBezier(lastPoint, tmpPt, partialPointList[0], partialPointList[1]);
                                else
                                    // If the linebefore that point was a straight line we will just pick the second controll point of the curve as well
                                    gp.AddBezier(lastPoint, lastPoint, partialPointList[0], partialPointList[1]);

                                lastPoint = partialPointList[1];
                                lastPtForS = partialPointList[0];
                            }
                            break;
                        }
                    case 'Z':
                        {
                            // The Z command ends a figure by connecting it to the first point
                            if (firstPoint != PointF.Empty)
                            {
                                // The figure is closed with an explicit line. The start is then
                                // cleared so the next figure records its own first point.
                                gp.AddLine(lastPoint, firstPoint);
                                lastPoint = firstPoint;
                                firstPoint = PointF.Empty;
                            }
                            break;
                        }
                    case 'z':
                        {
                            // The z command ends a figure by connecting it to the first point
                            if (firstPoint != PointF.Empty)
                            {
                                gp.AddLine(lastPoint, firstPoint);
                                lastPoint = firstPoint;
                                firstPoint = PointF.Empty;
                            }
                            break;
                        }
                }

                // This is recorded after every command, including ones skipped for having the
                // wrong number of values, so S checks only the letter.
                lastPathChar = partialPathType;
            }

            // Define brush or pen
            var color = this.ToColor(penInfoTriple, PenColorIndex, PenColor);
            var width = this.ToPenWidth(penInfoTriple, PenWidthIndex, PenWidth);
            var actualFillColor = _explicitPredefinedBrushColor;
            // COLOR_1 to COLOR_3 take the fill from the brush triple. Any other index keeps the
            // explicit colour.
            switch (_predefinedBrushColorIndex)
            {
                case StandardColorIndex.COLOR_1:
                    actualFillColor = brushInfoTriple[0].Color;
                    break;
                case StandardColorIndex.COLOR_2:
                    actualFillColor = brushInfoTriple[1].Color;
                    break;
                case StandardColorIndex.COLOR_3:
                    actualFillColor = brushInfoTriple[2].Color;
                    break;
            }
            // The outline is drawn before the fill, so the fill paints over the inner half of the
            // stroke.
            using (var pen = new Pen(color, width))
                g.DrawPath(pen, gp);
            using (var brush = new SolidBrush(actualFillColor))
                g.FillPath(brush, gp);
        }

    }
}
