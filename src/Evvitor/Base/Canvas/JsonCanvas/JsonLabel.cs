using System.Drawing;
using Evvitor.Base.Canvas.Base;


namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// Labels are not part of the JSON output, so Draw does nothing.
  /// </summary>
  internal class JsonLabel : LabelBase
  {
    /// <summary>
    /// Initialisiert a new instance of a <see cref="LabelBase"/> class.
    /// </summary>
    /// <param name="canvas"></param>
    public JsonLabel(JsonCanvas canvas) : base(canvas)
    {
    }

    ///<summary>
    ///Draw
    ///</summary>
    ///<param name="parentSymbol"></param>
    ///<param name="sourceSymbolBounds"></param>
    ///<param name="targetSymbolBounds"></param>
    ///<param name="g"></param>
    ///<param name="portBounds"></param>
    ///<param name="renderedPortHeight"></param>
    ///<param name="clipBounds"></param>
    public override void Draw(SymbolBase parentSymbol, RectangleF sourceSymbolBounds, RectangleF targetSymbolBounds,
      Graphics g, RectangleF portBounds, ref float renderedPortHeight, RectangleF clipBounds)
    {      
    }
  }
}
