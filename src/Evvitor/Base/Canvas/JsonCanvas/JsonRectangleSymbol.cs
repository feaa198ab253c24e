using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// Rectanlge
  /// </summary>
  internal class JsonRectangleSymbol : RectangleSymbolBase
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="canvas"></param>
    /// <param name="position"></param>
    /// <param name="size"></param>
    /// <param name="curvatureSize"></param>
    /// <param name="pen"></param>
    /// <param name="brush"></param>
    public JsonRectangleSymbol(JsonCanvas canvas, PointF position, SizeF size, SizeF curvatureSize, PenInfo pen,
      BrushInfo brush) : base(canvas, position, size, curvatureSize, pen, brush)
    {
    }

    /// <summary>
    /// Rectangles add nothing here; SaveImage writes the shape data from the symbol list instead.
    /// </summary>
    public override void DrawSymbol()
    {
    }
  }
}
