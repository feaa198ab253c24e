using System.Drawing;
using Evvitor.Base.Canvas.Base;


namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// Represents a __pixel based__ image
  /// </summary>
  internal class JsonImageSymbol : ImageSymbolBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="JsonImageSymbol"/> class.
    /// </summary>
    /// <param name="canvas">The json canvas.</param>
    /// <param name="position">The placement.</param>
    /// <param name="size">The size.</param>
    /// <param name="image">The image.</param>
    /// <param name="zIndex"></param>
    /// <param name="addToCanvas"></param>
    public JsonImageSymbol(JsonCanvas canvas, PointF position, SizeF size, Image image, int zIndex, bool addToCanvas) : base(canvas, position, size, image, zIndex, addToCanvas)
    {
    }

    /// <summary>
    /// Draws symbol specific parts (doesn't draw its sub/composite symbols)
    /// </summary>
    public override void DrawSymbol()
    {
    }
  }
}
