/*
 * Turns an ellipse geometry element into one mxGraph vertex cell. The drawing rectangle is made
 * relative to the parent symbol and reduced to the element's points. A box is then rebuilt around
 * the first point, styled with ellipse shape, stroke color, stroke width and fill color, and the
 * finished cell is written to the canvas's mxGraph stream.
 */
#define TRACE
using System;
using System.Drawing;
using com.mxgraph;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
    internal class MxGraphEllipseShapeElement : EllipseShapeElementBase
    {
        private readonly MxGraphCanvas _mxGraphCanvas;

        public MxGraphEllipseShapeElement(MxGraphCanvas canvas, string geometryDefinition, float originX,
            float originY, float tailX, float tailY) : base(canvas, geometryDefinition, originX, originY, tailX,
            tailY)
        {
            _mxGraphCanvas = canvas;
        }

        internal override void Draw(RectangleF shapeDimension, BrushInfoTriple mergedBrushInfoTriple,
            PenInfoTriple mergedPenInfoTriple, bool isShadow, TypedSymbol parentSymbol)
        {
            // An empty rectangle means no dimension was passed in, so the element's own origin and
            // tail corners define it; origin (10,20) and tail (60,50) give (10,20,50,30).
            if (shapeDimension == default(RectangleF) || shapeDimension.Equals(RectangleF.Empty))
            {
                shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
            }

            var relativeShapeDimension = MxGraphCanvas.ToRelative(shapeDimension, parentSymbol);
            var points = Points(relativeShapeDimension, _mxGraphCanvas.Scaling);

            //// Brush
            var brushInfo = DertermineBrushInfo(mergedBrushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor);
            // The fill color comes from the first brush slot, resolved from the merged brushes and
            // the element's predefined index or explicit color.
            var fillColor = brushInfo.Color;
            DertermineBrushInfo(mergedBrushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2);

            //// Draw Ellipse
            var styleGenerator = new MxGraphStylesGenerator("ellipse");
            styleGenerator.AddOrUpdate(mxConstants.STYLE_SHAPE, mxConstants.SHAPE_ELLIPSE);
            styleGenerator.AddOrUpdate(mxConstants.STYLE_STROKECOLOR, ToHtmlColor(mergedPenInfoTriple, PenColorIndex, PenColor));
            // The pen width is scaled by the canvas and then turned into a pixel count rounded to
            // nearest.
            styleGenerator.AddOrUpdate(mxConstants.STYLE_STROKEWIDTH, GraphicUtility.ToPixel(_mxGraphCanvas.Scale(ToPenWidth(mergedPenInfoTriple, PenWidthIndex, PenWidth)), GraphicUtility.RoundingType.RoundNearest));
            styleGenerator.AddOrUpdate(mxConstants.STYLE_FILLCOLOR, fillColor);

            // points[0] serves as the center and points[1] as half width and half height: (50,40)
            // and (20,10) give the box (30,30,40,20).
            var newShapeDimension = new RectangleF(points[0].X - points[1].X, points[0].Y - points[1].Y, points[1].X * 2,
                points[1].Y * 2);

            // The cell gets the next canvas id and is placed under the parent symbol's recursive
            // id, with no value source, no content and no size limit.
            var cell = _mxGraphCanvas.MxCell(null, _mxGraphCanvas.NextId, newShapeDimension, true, parentSymbol.IdRecursive,
                styleGenerator.ToStyle(), string.Empty, maxSize: SizeF.Empty);
            _mxGraphCanvas.MxGraphStreamWriter.WriteLine(cell);
        }
    }
}
