/*
 * Puts an XML comment into the SVG stream before each shape drawn by the base ShapeTypeRenderer.
 * The comment gives the renderer's name and the shape's width and height, and the drawing itself
 * is left to the base class.
 */
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Drawing;

namespace Evvitor.Base.Canvas.SvgCanvas
{
  internal class SvgShapeTypeRenderer : ShapeTypeRenderer
  {
    private SvgCanvas _svgCanvas;
    public SvgShapeTypeRenderer(SvgCanvas canvas, String symbolName)
      : base(canvas, symbolName)
    {
      _svgCanvas = canvas;
    }

    internal override void Draw(TypedSymbol symbol, RectangleF shapeDimension, Boolean isActive, BrushInfo[] brushInfos, PenInfo[] penInfos, Boolean isShadow)
    {
      // The format uses no culture, so the width and height appear with the current culture's
      // number format. The leading newline and tab put the comment on its own indented line.
      var comment = string.Format("\n\t<!-- {0} /W:{1} /H:{2} -->", Name, shapeDimension.Width, shapeDimension.Height);
      _svgCanvas.SvgStreamWriter.WriteLine(comment);
      base.Draw(symbol, shapeDimension, isActive, brushInfos, penInfos, isShadow);
    }

  }
}
