using System;
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Canvas.MxGraphCanvas
{

  /// <summary>
  /// Wraps the shapeTypeRenderer
  /// </summary>
  internal class MxGraphShapeTypeRenderer : ShapeTypeRenderer
  {
    private MxGraphCanvas _mxGraphCanvas;

    /// <summary>
    /// Keeps the typed canvas reference. Drawing is left entirely to the base renderer.
    /// </summary>
    public MxGraphShapeTypeRenderer(MxGraphCanvas canvas, String symbolName) : base(canvas, symbolName)
    {
      _mxGraphCanvas = canvas;
    }

    /// <summary>
    /// Draw
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="shapeDimension"></param>
    /// <param name="isActive"></param>
    /// <param name="brushInfos"></param>
    /// <param name="penInfos"></param>
    /// <param name="isShadow"></param>
    internal override void Draw(TypedSymbol symbol, RectangleF shapeDimension, bool isActive, BrushInfo[] brushInfos, PenInfo[] penInfos, bool isShadow)
    {
      // This only passes through to the base class; any mxGraph-specific drawing would go here.
      base.Draw(symbol, shapeDimension, isActive, brushInfos, penInfos, isShadow);
    }
  }
}
