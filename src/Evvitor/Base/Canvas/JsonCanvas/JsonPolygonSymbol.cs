using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;


namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// Polygon
  /// </summary>
  internal class JsonPolygonSymbol : PolygonSymbolBase
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="canvas"></param>
    /// <param name="points"></param>
    /// <param name="pen"></param>
    /// <param name="brush"></param>
    public JsonPolygonSymbol(JsonCanvas canvas, PointF[] points, PenInfo pen, BrushInfo brush) : base(canvas, points, pen, brush)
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
