using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Canvas.Utilities;

namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// PolygonElement (parse e.g. "m0.00,0.00 l200.00-0.00 l225.00 50.00 l200.00,99.98 l0.00,99.98x")
  /// http://www.w3schools.com/vml/vml_shape.asp
  /// </summary>
  internal class JsonShapePolygonElement : ShapeElementBase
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
    public JsonShapePolygonElement(CanvasBase canvas, string geometryDefinition,
      float positionX, float positionY, float tailX, float tailY) : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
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
