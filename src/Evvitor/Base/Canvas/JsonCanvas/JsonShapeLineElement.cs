using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// LineElement (parse e.g. "m690.55 50.17qae172.26,112.16,345.51,112.16,172.26,0,345.51-112.16x")
  /// http://www.w3schools.com/vml/vml_shape.asp
  /// </summary>
  internal class JsonShapeLineElement : ShapeElementBase
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name='canvas'></param>
    /// <param name='geometryDefinition'></param>
    /// <param name='positionX'></param>
    /// <param name='positionY'></param>
    /// <param name='tailX'></param>
    /// <param name='tailY'></param>
    public JsonShapeLineElement(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX,
      float tailY) : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
    {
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
    }

    #region PARSING DEFAULT VALUES

    /// <summary>
    /// ParseDefinition
    /// </summary>
    /// <param name="geometryDefinion"></param>
    internal override void ParseDefinition(string geometryDefinion)
    {
    }

    #endregion
  }
}
