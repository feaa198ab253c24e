/*
 * Draws a polygon symbol on the mxGraph canvas by running the inherited SVG DrawSymbol inside the
 * canvas's DrawAsSvg. The drawing rectangle is the points' bounding box and no parent symbol is
 * passed. The returned markup is written to the canvas stream.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.SvgCanvas;
using Evvitor.Base.Framework;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
    [DebuggerDisplay("Polygon, Position = {Position}, Size = {Size}")]
    public class MxGraphPolygonSymbol : SvgPolygonSymbol
    {
        private MxGraphCanvas _mxGraphCanvas;

        internal MxGraphPolygonSymbol(MxGraphCanvas canvas, PointF[] points, PenInfo pen, BrushInfo brush) : base(canvas, points, pen, brush)
        {
            _mxGraphCanvas = canvas;
        }

        public override void DrawSymbol()
        {
            SystemEventLog.LogEvent(this, TraceEventType.Information, 0,
                "Drawing of {Name} as SVG realised.", "MxGraphPolygonSymbol");
            // Without points there are no bounds, so nothing is written after the log entry.
            if (Points.IsEmpty())
            {
                return;
            }

            // The bounds span the extreme coordinates: points (10,5), (40,25) and (20,50) give
            // (10,5,30,45).
            var left = Points.Select(p => p.X).Min();
            var right = Points.Select(p => p.X).Max();
            var top = Points.Select(p => p.Y).Min();
            var bottom = Points.Select(p => p.Y).Max();
            var bounds = new RectangleF(left, top, right - left, bottom - top);
            var content = _mxGraphCanvas.DrawAsSvg(bounds, null, () => { base.DrawSymbol(); });
            _mxGraphCanvas.MxGraphStreamWriter.WriteLine(content);
        }
    }
}
