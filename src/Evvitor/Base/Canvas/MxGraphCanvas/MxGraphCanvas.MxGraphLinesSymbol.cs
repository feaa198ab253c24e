/*
 * Writes a connection line as one mxGraph edge cell. DrawSymbol builds the edge style from
 * rounding, arrowheads and the first pen, then asks the canvas for an edge cell with the line's
 * points. GetConnectionIds looks up, in the canvas's shape-to-symbol map, the symbols drawn for
 * the model's first source and first target shapes, and their ids go into the cell as its ends.
 * The cell is then written to the canvas stream.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using com.mxgraph;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
    [DebuggerDisplay("Lines, Position = {Position}, Size = {Size}")]
    public class MxGraphLinesSymbol : LinesSymbolBase
    {
        private MxGraphCanvas _mxGraphCanvas;

        internal MxGraphLinesSymbol(MxGraphCanvas canvas, PointF[] points, PenInfo pen, ArrowheadInfo? startArrow,
            ArrowheadInfo? endArrow, string cxnShapeId)
            : base(canvas, points, pen, startArrow, endArrow, cxnShapeId)
        {
            _mxGraphCanvas = canvas;
        }

        public override void DrawSymbol()
        {
            StreamWriter writer = _mxGraphCanvas.MxGraphStreamWriter;
            var scaling = _mxGraphCanvas.Scaling;

            MxGraphStylesGenerator styleGenerator = new MxGraphStylesGenerator();
            var points = Points.ToList();
            // Any positive rounding in either direction turns on rounded corners.
            if (Rounding.Width > 0 || Rounding.Height > 0)
            {
                styleGenerator.AddOrUpdate(mxConstants.STYLE_ROUNDED, "1");
            }

            // Only triangle arrowheads map to block arrows; other types, or no arrowhead, add no
            // arrow style.
            if (StartArrow != null)
            {
                if (StartArrow.Value.Type == ArrowheadType.Triangle)
                {
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_STARTARROW, mxConstants.ARROW_BLOCK);
                }
            }

            if (EndArrow != null)
            {
                if (EndArrow.Value.Type == ArrowheadType.Triangle)
                {
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_ENDARROW, mxConstants.ARROW_BLOCK);
                }
            }

            styleGenerator.AddOrUpdate(mxConstants.STYLE_STROKECOLOR, FirstPen.Color);
            // The stroke width is the first pen's width scaled by the canvas and rounded to
            // nearest pixel.
            styleGenerator.AddOrUpdate(mxConstants.STYLE_STROKEWIDTH,
                GraphicUtility.ToPixel(_mxGraphCanvas.Scale(FirstPen.Width),
                    GraphicUtility.RoundingType.RoundNearest));
            int? sourceId;
            int? targetId;
            GetConnectionIds(out sourceId, out targetId);
            // sourceId and targetId stay null when no matching symbol was found.
            var cell = _mxGraphCanvas.MxEdgeCell(_mxGraphCanvas.NextId, points, 0, styleGenerator, true, string.Empty, sourceId, targetId);
            writer.WriteLine(cell);
        }

        private void GetConnectionIds(out int? sourceId, out int? targetId)
        {
            sourceId = targetId = null;
            // Tag may hold the shape itself or a proxy of it, in which case the proxy's original
            // shape is used; any other tag leaves both ids null.
            var shape = Tag as IShape ?? (Tag as IShapeProxy)?.OriginalShape;
            if (shape != null)
            {
                // Only the first source and first target shape count, and a shape missing from
                // ShapeToSymbolMap yields a null id.
                IShape sourceShape = shape.GetSourceShapes().FirstOrDefault();
                SymbolBase sourceSymbol = null;
                if (sourceShape != null)
                {
                    _mxGraphCanvas.ShapeToSymbolMap.TryGetValue(sourceShape, out sourceSymbol);
                }

                sourceId = sourceSymbol?.Id;

                IShape targetShape = shape.GetTargetShapes().FirstOrDefault();
                SymbolBase targetSymbol = null;
                if (targetShape != null)
                {
                    _mxGraphCanvas.ShapeToSymbolMap.TryGetValue(targetShape, out targetSymbol);
                }

                targetId = targetSymbol?.Id;
            }
        }
    }
}
