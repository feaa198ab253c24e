/*
 * Writes a closed polygon as an SVG polygon element, optionally preceded by a gradient definition.
 * Draw resolves the box and takes the points that Points returns for it. It rounds those points
 * and joins them into a points attribute, then adds stroke and fill styles built the same way as
 * for the ellipse.
 */
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Evvitor.Base.Canvas.SvgCanvas
{
  internal class SvgPolygonShapeElement : PolygonShapeElementBase
  {
    #region Fields
    private SvgCanvas _svgCanvas;
    #endregion
    #region C'tor
    public SvgPolygonShapeElement(SvgCanvas canvas, string geometryDefinition, float originX, float originY, float tailX, float tailY)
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

      if(shapeDimension.Equals(RectangleF.Empty))
      {
        shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
      }

      // No fill centre is computed for polygons, so the gradient always starts at the middle of
      // the shape, (0.5, 0.5).
      PointF gradTextStart = new PointF(.5f, .5f);

      PointF[] points = Points(shapeDimension, scaleForPixel).Select(p => GraphicUtility.Round(p, GraphicUtility.RoundingType.UpToMax1Decimal)).ToArray();

      //
      // Convert points
      // 
      string sPoints = "";
      // Points are written as "x,y" pairs separated by single spaces, with no leading or trailing
      // space, e.g. "10.5,20 30,40.2". An empty point list gives an empty attribute.
      foreach(PointF p in points)
      {
        if(sPoints != "")
          sPoints += " ";
        sPoints += p.X.ToString(CultureInfo.InvariantCulture) + "," + p.Y.ToString(CultureInfo.InvariantCulture);
      }

      //
      // Outline
      // 
      float penWidth = ToPenWidth(penInfoTriple, PenWidthIndex, PenWidth);
      float gfcScaledPenWidth = GraphicUtility.ToPixel(penWidth, GraphicUtility.RoundingType.UpToMax2Decimals);

      // A positive pen that rounds to zero pixels is raised to one pixel; anything still below 1
      // is written as 0.75.
      if(penWidth > 0 && gfcScaledPenWidth == 0)
        gfcScaledPenWidth = 1;

      string strokeValue =
          string.Format(CultureInfo.InvariantCulture, "shape-rendering:auto; stroke:{0}; stroke-width:{1}px; stroke-linecap:round; stroke-dasharray:{2}; stroke-opacity:{3};",
              ToHtmlColor(penInfoTriple, PenColorIndex, PenColor),
              (gfcScaledPenWidth < 1 ? 0.75 : gfcScaledPenWidth).ToString(CultureInfo.InvariantCulture),
              SvgCanvas.ToSvgDashStyle(DashArray, scaleForPixel),
              PenOpacity
              );

      //
      // Fill
      // 
      var primaryColor = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor);
      var secondaryColor = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2);
      string fillValue = SvgCanvas.ToSvgFill(primaryColor, this._predefinedBrushOpacity, _fillType, _fillMethod, _fillAngle, gradTextStart, secondaryColor, _predefinedBrushOpacity2, out string gradientDefinitionString);

      // The gradient definition, if any, comes before the polygon on the same line, and null
      // becomes empty.
      string svg = string.Format(
        CultureInfo.InvariantCulture,
        "{3}<polygon " + attrs + " points=\"{0}\" style=\"{1} {2}\" />",
        sPoints,
        strokeValue, fillValue,
        gradientDefinitionString ?? string.Empty);
      tw.WriteLine(svg);
    }
    #endregion
  }
}
