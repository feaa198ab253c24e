/*
 * Writes one straight segment as an SVG line element that has a stroke style and no fill. The
 * segment comes from the first two points that Points returns for the resolved box. Pen colour,
 * width, dash pattern and opacity are resolved through the same helpers the other SVG shape
 * elements use.
 */
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Evvitor.Base.Canvas.SvgCanvas
{
  internal class SvgLineShapeElement : LineShapeElementBase
  {
    #region Fields
    private SvgCanvas _svgCanvas;
    #endregion
    #region C'tor
    public SvgLineShapeElement(SvgCanvas canvas, string geometryDefinition, float originX, float originY, float tailX, float tailY)
      : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
    {
      _svgCanvas = canvas;
    }
    #endregion
    #region Method
    internal override void Draw(RectangleF shapeDimension, BrushInfoTriple brushInfoTriple, PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol)
    {

      TextWriter tw = _svgCanvas.SvgStreamWriter;
      float scaleForPixel = GraphicUtility.ToPixel(_svgCanvas.Scaling);
      string attrs = string.Empty;

      // Shadow copies get an extra namespaced attribute that tags them as shadow.
      if(isShadow)
        attrs = "xmlns:vnd=\"http://vendor.example\" vnd:tag=\"shadow\"";

      // When no box is supplied, the element's origin and tail corners serve as the box.
      if(shapeDimension.Equals(RectangleF.Empty))
      {
        shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
      }

      PointF[] points = this.Points(shapeDimension, scaleForPixel);             // only the first two points are used

      // at least one pixel wide to prevent fissures
      float penWidth = ToPenWidth(penInfoTriple, PenWidthIndex, PenWidth);
      float gfcScaledPenWidth = GraphicUtility.ToPixel(penWidth, GraphicUtility.RoundingType.UpToMax2Decimals);

      // Keeps a positive pen from vanishing when it rounds to zero pixels; widths under 1 are then
      // written as 0.75.
      if(penWidth > 0 && gfcScaledPenWidth == 0)
        gfcScaledPenWidth = 1;

      string strokeValue =
          string.Format(CultureInfo.InvariantCulture, "stroke:{0}; stroke-width:{1}px; stroke-linecap:round; stroke-dasharray:{2}; stroke-opacity:{3};",
              ToHtmlColor(penInfoTriple, PenColorIndex, PenColor),
              (gfcScaledPenWidth < 1 ? 0.75 : gfcScaledPenWidth).ToString(CultureInfo.InvariantCulture),
              SvgCanvas.ToSvgDashStyle(DashArray, scaleForPixel),
              PenOpacity
              );

      // Invariant culture keeps decimal separators as dots whatever the current culture is.
      string svg = string.Format(
        CultureInfo.InvariantCulture,
        "<line " + attrs + " x1=\"{0}\" y1=\"{1}\" x2=\"{2}\" y2=\"{3}\" style=\"{4}\" />",
          points[0].X, points[0].Y,
          points[1].X, points[1].Y,
          strokeValue);
      tw.WriteLine(svg);

    }
    #endregion
  }
}
