/*
 * Draws a polygon shape element on the mxGraph canvas by reusing the inherited SVG drawing. After
 * a log entry, the base Draw is passed as a callback to the canvas's DrawAsSvg along with the
 * shape rectangle and parent symbol, and the returned markup is written to the canvas stream.
 */
using System.Diagnostics;
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.SvgCanvas;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
    internal class MxGraphPolygonShapeElement : SvgPolygonShapeElement
    {
        private MxGraphCanvas _mxGraphCanvas;

        public MxGraphPolygonShapeElement(MxGraphCanvas canvas, string geometryDefinition, float originX,
            float originY, float tailX, float tailY) : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
        {
            _mxGraphCanvas = canvas;
        }

        internal override void Draw(RectangleF shapeDimension, BrushInfoTriple brushInfoTriple,
            PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol)
        {
            SystemEventLog.LogEvent(this, TraceEventType.Information, 0,
                "Drawing of {Name} as SVG realised.", "MxGraphPolygonShapeElement");
            // The lambda passes every argument through unchanged to the SVG base drawing.
            var content = _mxGraphCanvas.DrawAsSvg(shapeDimension, parentSymbol,
                () => { base.Draw(shapeDimension, brushInfoTriple, penInfoTriple, isShadow, parentSymbol); });
            _mxGraphCanvas.MxGraphStreamWriter.WriteLine(content);
        }
    }
}
