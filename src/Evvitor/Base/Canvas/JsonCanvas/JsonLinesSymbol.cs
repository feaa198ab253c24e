using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;


namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// Lines
  /// </summary>
  internal class JsonLinesSymbol : LinesSymbolBase
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="canvas"></param>
    /// <param name="points"></param>
    /// <param name="pen"></param>
    /// <param name="startArrow"></param>
    /// <param name="endArrow"></param>
    public JsonLinesSymbol(JsonCanvas canvas, PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId) : base(canvas, points, pen, startArrow, endArrow, cxnShapeId)
    {
    }

    /// <summary>
    /// Draw
    /// </summary>
    public override void DrawSymbol()
    {
    }
  }
}
