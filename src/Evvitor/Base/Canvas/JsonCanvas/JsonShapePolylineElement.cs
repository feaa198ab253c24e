using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Canvas.JsonCanvas
{
  /// <summary>
  /// PolylineElement (parse e.g. "m260.94 45.37c157.53-79.52 186.65 20.63 250.13 38.96c63.48 18.33 231.79-18.11 318.88 1.74c87.09 19.85 147.06 34.8 @quat344.90000000000003,51.34,195.45,51.52,70.97,51.52,119.98,30.91,168.99,10.31,177.84,19.54,178.94,28.03c1.1,8.49 3.68,8.05 0,41.43c-3.68 33.38-4.91 67.25,11.79,120.28c16.7 53.02,26.97 78.39,36.19 150.43c9.22 72.04,6.97 150.88-5.52 173.12c-12.49,22.24 22.24-85.87-12.49-177.84c-34.73-91.97-160.7-46.19-236.64-48.78c-75.94-2.59 11.93,11.18 5.1,41.9c-6.84,30.71-90.1,40-151.5,27.66c-61.39-12.33 155.15-3.47 210.31-19.68c55.15-16.21 68.7 2.28 44.54,45.88c-24.15,43.6 40.89 60.28 30.68,260.27c-10.21,199.99 11.73 184.09-4.42,302.85c-16.16,118.75 13.97 235.97-14.68,367.47c-28.65,131.49-22.74 172.03-14.34,196.3c8.41,24.27 18.43 69.11-10.05,59.24c-28.49-9.88-186.53-127.95-305.05-195.09c-118.52-67.14-142.96-176.77-0.11-196.2c142.85-19.42 211.87,222.94 257.78,230.72c45.92,7.78 75.48 19.81 56.85-35.8c-18.63-55.62 36.95-81.92 34.06-165.13c-2.89-83.21-17.09-129.13 0.29-190.75c17.38-61.62-18.23-129.65-1.49-200.49c16.74-70.85-41.43-108.38-13.29-233.11c28.13-124.75 5.38-158.43 0.29-195.21c-5.09-36.78 3.59-59.14-17.79-70.08c-21.38-10.94-79.02 1.69-121.17 4.94c-42.15 3.24-64.73 10-85.57 7.18c-20.83-2.82 19.71-15.56 55.95-14.61c36.24,0.95 47.83,3.88 80.67,13.26c32.84,9.38 19.76-9.43-17.36-6.24c-37.13,3.2-90.93 13.45-127.68 16.4c-36.74,2.95-57.12-2.9-89.74-5.23c-32.62-2.33-37.84-24.5-28.57-35.3c9.280-10.81-3.26-20.7-31.04-23.41c-27.79-2.71-67.43 6.69-67.43 6.69c-25.47 6.28-31.3 49.86-37.24 75.4c-5.94 25.53-27.82 45.84-15.87 61.47c11.96 15.64 13.35 7.54 6.65 43.68c-6.7 36.14 1.17 124.66-9.91 214.77c-11.09 90.11-25.59 178.04-0.36 268.56c25.22 90.53 19.36 58.56-16.3 101.6c-35.67 43.03-71.62 78.72-73.15 160.44c-1.52 81.72-17.7 187.59 26.25 336.99c16.34 45.18 49.11 147.74 51.59 218.18c3.62 102.91-2.49 301.67 79.61 437.18c82.1 135.52 18.89 160.17 45.62 212.4c15.02 29.8 45.69 47.71 82.06 27.4c36.37-20.31 18.8-31.72-2.2-36.66c-20.99-4.93-35.19-15.83-24.86-32.84c10.32-17.01 40.31-19.36 40.31-19.36c145.13,0.8 327.77-5.86 452.23,4.13" />
  /// http://www.w3schools.com/vml/vml_shape.asp
  /// </summary>
  internal class JsonShapePolylineElement : ShapeElementBase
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
    public JsonShapePolylineElement(CanvasBase canvas, string geometryDefinition, float positionX, float positionY,
     float tailX, float tailY) : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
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
