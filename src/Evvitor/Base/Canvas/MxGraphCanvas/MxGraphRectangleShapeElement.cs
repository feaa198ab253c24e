/*
 * Emits one mxGraph cell for a rectangular shape element. Draw resolves the element's bounds,
 * makes them relative to the parent symbol, turns them into points at the canvas scaling, builds a
 * style from the merged pen and brush triples, and writes the finished cell line to the canvas's
 * MxGraphStreamWriter. The canvas is kept as a field so Draw can reach its scaling, ids and
 * writer.
 */
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Canvas.MxGraphCanvas
{
  /// <summary>
  /// RectangleElement (parse e.g. "m0.00,0.00 l225.00-0.00 l225.00-82.67 l0.00-82.67x")
  /// http://www.w3schools.com/vml/vml_shape.asp
  /// </summary>
  internal class MxGraphRectangleShapeElement : RectangleShapeElementBase
  {
    /// <summary>
    /// The canvas passed to the base constructor, kept typed as MxGraphCanvas for its
    /// mxGraph-specific members.
    /// </summary>
    private readonly MxGraphCanvas  _mxGraphCanvas;

    /// <summary>
    /// Contructor
    /// </summary>
    /// <param name='canvas'></param>
    /// <param name='geometryDefinition'></param>
    /// <param name='originX'></param>
    /// <param name='originY'></param>
    /// <param name='tailX'></param>
    /// <param name='tailY'></param>
    public MxGraphRectangleShapeElement(MxGraphCanvas canvas, string geometryDefinition,
      float originX, float originY, float tailX, float tailY) : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
    {
      _mxGraphCanvas = canvas;
    }

    /// <summary>
    /// Draw
    /// </summary>
    /// <param name="shapeDimension"></param>
    /// <param name="mergedBrushInfoTriple"></param>
    /// <param name="mergedPenInfoTriple"></param>
    /// <param name="isShadow"></param>
    /// <param name="parentSymbol"></param>
    internal override void Draw(RectangleF shapeDimension, BrushInfoTriple mergedBrushInfoTriple, PenInfoTriple mergedPenInfoTriple, bool isShadow, TypedSymbol parentSymbol)
    {
      // An empty dimension falls back to the element's own origin and tail; e.g. origin (10,20)
      // and tail (110,70) give x 10, y 20, width 100, height 50.
      if (shapeDimension == default(RectangleF) || shapeDimension.Equals(RectangleF.Empty))
      {
        shapeDimension = new RectangleF(OriginX, OriginY, TailX - OriginX, TailY - OriginY);
      }
      var parentDimension = MxGraphCanvas.ToRelative(shapeDimension, parentSymbol);
      var points = Points(parentDimension, _mxGraphCanvas.Scaling);
      var brushInfo = DertermineBrushInfo(mergedBrushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor);
      var brushInfo2 = DertermineBrushInfo(mergedBrushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2);

      var styles = new MxGraphStylesGenerator("group");
      styles.AddOrUpdate(com.mxgraph.mxConstants.STYLE_STROKECOLOR, ToHtmlColor(mergedPenInfoTriple, PenColorIndex, PenColor));
      // The pen width is converted to pixels first and then scaled by the canvas.
      styles.AddOrUpdate(com.mxgraph.mxConstants.STYLE_STROKEWIDTH, _mxGraphCanvas.Scale(ToPenWidth(mergedPenInfoTriple, PenWidthIndex, PenWidth).ToPixel()));
      styles.AddOrUpdate(com.mxgraph.mxConstants.STYLE_FILLCOLOR, brushInfo.Color);
      // A points[1].X above 10 switches on rounded corners in the style.
      if (points[1].X > 10)
      {
        styles.AddOrUpdate(com.mxgraph.mxConstants.STYLE_ROUNDED, "1");
      }

      // The third point's coordinates are passed as the rectangle's width and height, not as a
      // corner position.
      var relative1 = new RectangleF(points[0].X, points[0].Y, points[2].X, points[2].Y);
      // Each cell takes the canvas's NextId and is attached under the parent symbol's IdRecursive.
      var mxCell = _mxGraphCanvas.MxCell(null, _mxGraphCanvas.NextId, relative1, true, parentSymbol.IdRecursive,
        styles.ToStyle());
      _mxGraphCanvas.MxGraphStreamWriter.WriteLine(mxCell);
    }
  }
}
