/*
 * Draws path shape elements on the mxGraph canvas through the inherited SVG drawing, passed as a
 * callback to DrawAsSvg, and writes the returned markup to the canvas stream. WriteCellMarkup
 * writes a straight mxGraph edge cell with an XmlWriter. The cell holds a style, the edge flag and
 * an optional parent, then a geometry with source and target points and any extra inner markup.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Xml;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.SvgCanvas;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
    internal class MxGraphPathShapeElement : SvgPathShapeElement
    {
        private MxGraphCanvas _mxGraphCanvas;

        public MxGraphPathShapeElement(MxGraphCanvas canvas, string geometryDefinition, float originX,
            float originY, float tailX, float tailY) : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
        {
            _mxGraphCanvas = canvas;
        }

        internal override void Draw(RectangleF shapeDimension, BrushInfoTriple brushInfoTriple,
            PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol)
        {
            SystemEventLog.LogEvent(this, TraceEventType.Information, 0,
                "Drawing of {Name} as SVG realised.", "MxGraphPathShapeElement");
            // The base SVG Draw is handed over as a lambda with unchanged arguments, and only
            // DrawAsSvg's result is written.
            var content = _mxGraphCanvas.DrawAsSvg(shapeDimension, parentSymbol,
                () => { base.Draw(shapeDimension, brushInfoTriple, penInfoTriple, isShadow, parentSymbol); });
            _mxGraphCanvas.MxGraphStreamWriter.WriteLine(content);
        }

        private void WriteCellMarkup(int parentId, XmlWriter xmlWriter, string penColor, float penWidth,
            bool isRelative, string additionalStyle, PointF p1, PointF p2, Action<XmlWriter> writeInnerMarkup)
        {
            xmlWriter.WriteStartElement("mxCell");
            xmlWriter.WriteAttributeString("id", $"{_mxGraphCanvas.NextId}");
            xmlWriter.WriteAttributeString("value", string.Empty);
            // The edge style has no end arrow, HTML labels and no end fill, plus the given color
            // and width, with additionalStyle appended last.
            xmlWriter.WriteAttributeString("style",
                $"endArrow=none;html=1;strokeColor={penColor};endFill=0;strokeWidth={penWidth};{additionalStyle}");
            xmlWriter.WriteAttributeString("edge", "1");
            // A parentId of -1 writes no parent attribute.
            if (parentId != -1)
            {
                xmlWriter.WriteAttributeString("parent", $"{parentId}");
            }

            // start mxGeometry
            xmlWriter.WriteStartElement("mxGeometry");
            // Width and height are fixed at 50 whatever the points are.
            xmlWriter.WriteAttributeString("width", "50");
            xmlWriter.WriteAttributeString("height", "50");
            xmlWriter.WriteAttributeString("relative", isRelative ? "1" : "0");
            xmlWriter.WriteAttributeString("as", "geometry");

            xmlWriter.WriteStartElement("mxPoint");
            // Coordinates are rounded to whole pixels and written in invariant culture, so the
            // text never depends on the current locale.
            xmlWriter.WriteAttributeString("x",
                GraphicUtility.ToPixel(p1.X, GraphicUtility.RoundingType.RoundNearest)
                    .ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("y",
                GraphicUtility.ToPixel(p1.Y, GraphicUtility.RoundingType.RoundNearest)
                    .ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("as", "sourcePoint");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("mxPoint");
            xmlWriter.WriteAttributeString("x",
                GraphicUtility.ToPixel(p2.X, GraphicUtility.RoundingType.RoundNearest)
                    .ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("y",
                GraphicUtility.ToPixel(p2.Y, GraphicUtility.RoundingType.RoundNearest)
                    .ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("as", "targetPoint");
            xmlWriter.WriteEndElement();

            // Each mxPoint is closed right away, so the callback writes into the still open
            // mxGraph geometry; the two end calls then close mxGeometry and mxCell in that order.
            if (writeInnerMarkup != null)
            {
                writeInnerMarkup(xmlWriter);
            }

            // end mxGeometry
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }
    }
}
