/*
 * Writes one filled and stroked ellipse to the canvas's text writer as an SVG ellipse element,
 * optionally preceded by a gradient definition. Draw first resolves the bounding box and turns it
 * into a centre and radii through Points. It then builds the stroke and fill style strings and
 * maps any fill centre point to a fraction of the ellipse's box, which becomes the gradient start.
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
  internal class SvgEllipseShapeElement : EllipseShapeElementBase
  {
    #region Fields
    private SvgCanvas _svgCanvas;
    #endregion
    #region C'tor
    public SvgEllipseShapeElement(SvgCanvas canvas, string geometryDefinition, float originX, float originY, float tailX, float tailY)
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

      if(isShadow)
        attrs = "xmlns:vnd=\"http://vendor.example\" vnd:tag=\"shadow\"";

      // An empty rectangle means no box was supplied, so the element's own origin and tail corners
      // define it.
      if(shapeDimension.Equals(RectangleF.Empty))
      {
        shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
      }

      PointF gradTextStart = new PointF(.5f, .5f);

      // Element 0 holds the centre and element 1 the radii, which is how the ellipse attributes
      // below read them.
      PointF[] cxRadYRad = Points(shapeDimension, scaleForPixel);

      float penWidth = ToPenWidth(penInfoTriple, PenWidthIndex, PenWidth);
      float gfcScaledPenWidth = GraphicUtility.ToPixel(penWidth, GraphicUtility.RoundingType.UpToMax2Decimals);

      // A positive pen that rounds to zero pixels is kept visible at one pixel; any width still
      // below 1 is then written as 0.75.
      if(penWidth > 0 && gfcScaledPenWidth == 0)
        gfcScaledPenWidth = 1;

      string strokeValue =
          string.Format(CultureInfo.InvariantCulture,
          "shape-rendering:auto; stroke:{0}; stroke-width:{1}px; stroke-linecap:round; stroke-dasharray:{2}; stroke-opacity:{3};",
              ToHtmlColor(penInfoTriple, PenColorIndex, PenColor),
              (gfcScaledPenWidth < 1 ? 0.75 : gfcScaledPenWidth).ToString(CultureInfo.InvariantCulture),
              SvgCanvas.ToSvgDashStyle(DashArray, scaleForPixel),
              PenOpacity
              );
      string gradientDefinitionString;


      // Maps the fill centre to a 0..1 fraction across the ellipse's box, whose left edge is cx
      // minus rx and whose width is 2·rx; e.g. cx 50, rx 20 and fill X 40 give 0.5·(40−30)/20 =
      // 0.25. A zero radius keeps the default 0.5 on that axis instead of dividing by zero.
      if(_fillCenterPoint != null)
      {
        PointF[] fillTextStart = FormulaPoint.ToPointFArray(new FormulaPoint[] { _fillCenterPoint }, shapeDimension.Left, shapeDimension.Top, shapeDimension.Width, shapeDimension.Height, scaleForPixel);
        if(cxRadYRad[1].X != 0)
          gradTextStart.X = 0.5f * (fillTextStart[0].X - (cxRadYRad[0].X - cxRadYRad[1].X)) / cxRadYRad[1].X;
        if(cxRadYRad[1].Y != 0)
          gradTextStart.Y = 0.5f * (fillTextStart[0].Y - (cxRadYRad[0].Y - cxRadYRad[1].Y)) / cxRadYRad[1].Y;
      }
      var primaryColor = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor);
      var secondaryColor = DertermineBrushInfo(brushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2);
      string fillValue = SvgCanvas.ToSvgFill(primaryColor, _predefinedBrushOpacity, _fillType, _fillMethod, _fillAngle, gradTextStart, secondaryColor, _predefinedBrushOpacity2, out gradientDefinitionString);

      // The gradient definition, if any, is written ahead of the ellipse on the same line, and
      // null becomes empty. Invariant culture keeps decimal separators as dots.
      string svg = string.Format(
        CultureInfo.InvariantCulture,
          "{6}<ellipse " + attrs + " cx=\"{0}\" cy=\"{1}\" rx=\"{2}\" ry=\"{3}\" style=\"{4} {5}\" />",
          cxRadYRad[0].X, cxRadYRad[0].Y,
          cxRadYRad[1].X, cxRadYRad[1].Y,
          strokeValue, fillValue,
          gradientDefinitionString ?? string.Empty);
      tw.WriteLine(svg);
    }
    #endregion
  }
}
