/*
 * Writes one polyline shape as an SVG polyline element to the canvas's SVG text writer. Draw takes
 * its box, or builds one from the origin and tail, gets the shape's points from the base class,
 * rounds them and joins them into the points attribute. The stroke style comes from the pen
 * settings, and the fill comes from two brushes passed through SvgCanvas.ToSvgFill. Any gradient
 * markup that call returns is written on the same line, just before the element.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    class SvgPolylineShapeElement : PolylineShapeElementBase
    {
        private SvgCanvas _svgCanvas;

        public SvgPolylineShapeElement(SvgCanvas canvas, string geometryDefinition, float originX, float originY, float tailX, float tailY) 
            : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
        {
            _svgCanvas = canvas;
        }

        internal override void Draw(RectangleF shapeDimension, BrushInfoTriple brushInfoTriple, PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol)
        {
            TextWriter sw = _svgCanvas.SvgStreamWriter;

            float pixelFactor = GraphicUtility.ToPixel(_svgCanvas.Scaling, GraphicUtility.RoundingType.None);

            string objectTag = string.Empty;

            // Shadow copies get a namespaced tag attribute, so they can be told apart from the
            // real shape in the output.
            if(isShadow)
            {
                objectTag = "xmlns:vnd=\"http://vendor.example\" vnd:tag=\"shadow\"";
            }

            // An empty box means the shape's own extent is used; for example, origin (10,20) and
            // tail (50,60) give a box at 10,20 of size 40 by 40.
            if(shapeDimension.Equals(RectangleF.Empty))
            {
                shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
            }
                        
            PointF centerFactor = new PointF(0.5f, 0.5f);

            // The points are scaled by pixelFactor and then rounded with Point3 mode before they
            // are formatted.
            PointF[] points = Points(shapeDimension, pixelFactor).Select(p => GraphicUtility.Round(p, GraphicUtility.RoundingType.Point3)).ToArray();

            string pointsAttribute = "";

            // A space is added only once a pair already exists, so there is no leading space, and
            // an empty point list gives an empty attribute.
            foreach(PointF point in points)
            {
                if(pointsAttribute != "")
                    pointsAttribute += " ";

                // The invariant culture keeps the dot as the decimal sign, because the comma
                // already separates X from Y; so 1.5 and 2 become "1.5,2".
                pointsAttribute += point.X.ToString(CultureInfo.InvariantCulture) + "," + point.Y.ToString(CultureInfo.InvariantCulture);
            }

            float penWidth = ToPenWidth(penInfoTriple, PenWidthIndex, PenWidth);
            float penWidthPixel = GraphicUtility.ToPixel(penWidth, GraphicUtility.RoundingType.RoundToDotZero);
            // A positive pen width that rounds to zero pixels is raised to 1, so a thin line does
            // not disappear.
            if(penWidth > 0 && penWidthPixel == 0)
                penWidthPixel = 1;

            // A pixel width below 1 is written as 0.75 instead of that value.
            string basicStyle = string.Format(CultureInfo.InvariantCulture, "stroke:{0}; stroke-width:{1}px; stroke-linecap:round; stroke-dasharray:{2}; stroke-opacity:{3};", 
                ToHtmlColor(penInfoTriple, PenColorIndex, PenColor), (penWidthPixel < 1 ? 0.75 : penWidthPixel).ToString(CultureInfo.InvariantCulture), SvgCanvas.ToSvgDashStyle(DashArray, pixelFactor), PenOpacity);

            bool hasFilling = true;

            string gradient = null;

            string fillDescriptor = string.Empty;

            if(hasFilling)
            {
                BrushInfo brush1 = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor);
                BrushInfo brush2 = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2);

                fillDescriptor = SvgCanvas.ToSvgFill(brush1, _predefinedBrushOpacity, _fillType, _fillMethod, _fillAngle, centerFactor, 
                                                     brush2, _predefinedBrushOpacity2, out gradient);
            }   

            // objectTag is joined into the format string itself rather than passed as an argument,
            // and the gradient definition in slot 3 comes before the tag.
            string pathElement = string.Format(CultureInfo.InvariantCulture, "{3}<polyline " + objectTag + " points=\"{0}\" style=\"{1} {2}\" />",
                                                        //1         2              3
                                                        pointsAttribute, basicStyle, fillDescriptor, gradient ?? string.Empty);

            sw.WriteLine(pathElement);
        }
    }
}
