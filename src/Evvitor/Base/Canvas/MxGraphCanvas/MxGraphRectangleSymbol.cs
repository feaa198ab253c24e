/*
 * Writes a rectangle symbol as mxGraph cells. When the symbol has a shadow, a shadow cell filled
 * with the shadow brush is written first, followed by the main cell drawn with the active or
 * inactive pen and brush. Both cells use the same scaled, parent-relative rectangle and share one
 * style generator, so settings made for the shadow carry into the main cell unless they are
 * overwritten.
 */
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using mxConstants = com.mxgraph.mxConstants;


namespace Evvitor.Base.Canvas.MxGraphCanvas
{
  /// <summary>
  /// Rectanlge
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("Rectangle, Position = {Position}, Size = {Size}, CurvatureSize = {_curvatureSize}")]
  public class MxGraphRectangleSymbol : RectangleSymbolBase
  {
    private readonly MxGraphCanvas  _mxGraphCanvas;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="canvas"></param>
    /// <param name="position"></param>
    /// <param name="size"></param>
    /// <param name="curvatureSize"></param>
    /// <param name="pen"></param>
    /// <param name="brush"></param>
    internal MxGraphRectangleSymbol(MxGraphCanvas canvas, PointF position, SizeF size, SizeF curvatureSize, PenInfo pen, BrushInfo brush) : base(canvas, position, size, curvatureSize, pen, brush)
    {
      _mxGraphCanvas = canvas;
    }

    /// <summary>
    /// Draw
    /// </summary>
    public override void DrawSymbol()
    {

      var styles = new MxGraphStylesGenerator("group");

      // A curvature width above 10 turns on rounding, and the setting applies to both the shadow
      // and the main cell.
      if (CurvatureSize.Width > 10)
      {
        styles.AddOrUpdate(mxConstants.STYLE_ROUNDED, "1");
      }

      // Shadow
      if (HasShadow)
      {
        // The shadow cell sets only the fill and keeps the generator's default of no stroke.
        styles.AddOrUpdate(mxConstants.STYLE_FILLCOLOR, CanvasBase.ShadowBrush.Color);

        var mxCellShadow = _mxGraphCanvas.MxCell(
          null, 
          _mxGraphCanvas.NextId, 
          MxGraphCanvas.ToRelative(new RectangleF(_mxGraphCanvas.Scale(Position.X), _mxGraphCanvas.Scale(Position.Y), _mxGraphCanvas.Scale(Size.Width), _mxGraphCanvas.Scale(Size.Height)), this), 
          true, 
          IdRecursive, 
          styles.ToStyle()
        );
        _mxGraphCanvas.MxGraphStreamWriter.WriteLine(mxCellShadow);
      }

      // Inactive symbols use the canvas-wide inactive pen and brush instead of their first pen and
      // brush.
      var pen = IsActive ? FirstPen : CanvasBase.InActivePen;
      var brushInfo = IsActive ? FirstBrush : CanvasBase.InActiveBrush;
     
      // These calls overwrite the shadow's fill, so the main cell ends up with its own colours. It
      // is written after the shadow cell.
      styles.AddOrUpdate(mxConstants.STYLE_STROKECOLOR, pen.Color);
      // The width is scaled first and then converted to pixels.
      styles.AddOrUpdate(mxConstants.STYLE_STROKEWIDTH, _mxGraphCanvas.Scale(pen.Width).ToPixel());
      styles.AddOrUpdate(mxConstants.STYLE_FILLCOLOR, brushInfo.Color);

      var relative = MxGraphCanvas.ToRelative(new RectangleF(_mxGraphCanvas.Scale(Position.X), _mxGraphCanvas.Scale(Position.Y), _mxGraphCanvas.Scale(Size.Width), _mxGraphCanvas.Scale(Size.Height)), this);
      var mxCell = _mxGraphCanvas.MxCell(
        null, 
        _mxGraphCanvas.NextId, 
        relative,
        true,
        IdRecursive, 
        styles.ToStyle()
      );

      _mxGraphCanvas.MxGraphStreamWriter.WriteLine(mxCell);
    }
  }
}
