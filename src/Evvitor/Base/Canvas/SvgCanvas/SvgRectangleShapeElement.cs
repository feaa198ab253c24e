/*
 * Writes one rectangle shape as an SVG rect element to the canvas's SVG text writer. From the
 * points the base class gives, index 0 is used as the top-left corner, index 1 as the corner radii
 * rx and ry, and index 2 as the width and height. An optional fill center point is turned into a
 * fraction of the rectangle for the gradient. The width and height are worked out from rounded
 * edges so they agree with the rounded x and y that are written.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    class SvgRectangleShapeElement : RectangleShapeElementBase
    {
        private SvgCanvas _svgCanvas;

        public SvgRectangleShapeElement(SvgCanvas canvas, string geometryDefinition, float originX, float originY, float tailX, float tailY) 
            : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
        {
            _svgCanvas = canvas;
        }

        internal override void Draw(RectangleF shapeDimension, BrushInfoTriple brushInfoTriple, PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol)
        {
            TextWriter sw = _svgCanvas.SvgStreamWriter;
            float pixelFactor = GraphicUtility.ToPixel(_svgCanvas.Scaling, GraphicUtility.RoundingType.None);
            string objectTag = string.Empty;

            if(isShadow)
            {
                objectTag = "xmlns:vnd=\"http://vendor.example\" vnd:tag=\"shadow\"";
            }

            if(shapeDimension.Equals(RectangleF.Empty))
            {
                shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
            }

            PointF centerFactor = new PointF(0.5f, 0.5f);

            PointF[] points = Points(shapeDimension, pixelFactor);

            float penWidth = ToPenWidth(penInfoTriple, PenWidthIndex, PenWidth);
            float penWidthPixel = GraphicUtility.ToPixel(penWidth, GraphicUtility.RoundingType.RoundToDotZero);
            // A positive pen width that rounds to zero pixels is raised to 1.
            if(penWidth > 0 && penWidthPixel == 0)
                penWidthPixel = 1;

            // Unlike the polyline, the pixel width is written as it is, so a zero width stays 0px.
            string basicStyle = string.Format(CultureInfo.InvariantCulture, "stroke:{0}; stroke-width:{1}px; stroke-linecap:round; stroke-dasharray:{2}; stroke-opacity:{3};", 
                ToHtmlColor(penInfoTriple, PenColorIndex, PenColor), (penWidthPixel).ToString(CultureInfo.InvariantCulture), SvgCanvas.ToSvgDashStyle(DashArray, pixelFactor), PenOpacity);

            // The center factor is the center's offset divided by the size; for example, x 10,
            // width 40 and center 30 give (30-10)/40 = 0.5. A zero size keeps the default of 0.5
            // and avoids dividing by zero.
            if(_fillCenterPoint != null)
            {
                PointF[] centerPoint = FormulaPoint.ToPointFArray(new FormulaPoint[] { _fillCenterPoint }, shapeDimension.Left, shapeDimension.Top, shapeDimension.Width, shapeDimension.Height, pixelFactor);

                if(points[2].X != 0) centerFactor.X = (centerPoint[0].X - points[0].X) / points[2].X;
                if(points[2].Y != 0) centerFactor.Y = (centerPoint[0].Y - points[0].Y) / points[2].Y;
            }

            BrushInfo brush1 = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor);
            BrushInfo brush2 = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2);

            string gradient;

            string fillDescriptor = SvgCanvas.ToSvgFill(brush1, _predefinedBrushOpacity, _fillType, _fillMethod, _fillAngle, centerFactor, 
                                                brush2, _predefinedBrushOpacity2, out gradient);

            float width = GraphicUtility.Round(points[2].X, GraphicUtility.RoundingType.RoundToDotZero);
            // The width is the rounded right edge minus the rounded left edge, so the right edge
            // lands where the unrounded one rounds to, matching the rounded x written below.
            float widthActual = GraphicUtility.Round(points[2].X + points[0].X, GraphicUtility.RoundingType.Point3) - GraphicUtility.Round(points[0].X, GraphicUtility.RoundingType.Point3);
            // If rounding makes the width collapse to 0 while the rounded width is still positive,
            // the rounded width is used instead.
            if(width > 0 && widthActual == 0)
                widthActual = width;

            // The height uses the same edge-difference rule as the width, with the same fallback.
            float height = GraphicUtility.Round(points[2].Y, GraphicUtility.RoundingType.RoundToDotZero);
            float heightActual = GraphicUtility.Round(points[2].Y + points[0].Y, GraphicUtility.RoundingType.Point3) - GraphicUtility.Round(points[0].Y, GraphicUtility.RoundingType.Point3);
            if(height > 0 && heightActual == 0)
                heightActual = height;

            // The gradient definition from ToSvgFill comes first, in slot 8, and x and y get the
            // same Point3 rounding used for the edges above.
            string pathElement = string.Format(CultureInfo.InvariantCulture, "{8}<rect " + objectTag + " x=\"{0}\" y=\"{1}\" rx=\"{2}\" ry=\"{3}\" width=\"{4}\" height=\"{5}\" style=\"{6} {7}\" />",
                                                        //0                               1                               2       3            4              5              6           7
                                                        GraphicUtility.Round(points[0].X, GraphicUtility.RoundingType.Point3), GraphicUtility.Round(points[0].Y, GraphicUtility.RoundingType.Point3), points[1].X, points[1].Y, widthActual, heightActual, basicStyle, fillDescriptor, gradient ?? string.Empty);

            sw.WriteLine(pathElement);
        }
    }
}
