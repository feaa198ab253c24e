/*
 * Emits a raster image as an mxGraph image vertex. The image is encoded as PNG and embedded as
 * Base64 text in the cell style, with fill and stroke turned off. The cell is placed at the
 * symbol's scaled position and size, made relative for this symbol. Nothing is written when the
 * symbol holds no image.
 */
#define TRACE
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using com.mxgraph;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
    [DebuggerDisplay("Image, Position = {Position}, Size = {Size}")]
    public class MxGraphImageSymbol : ImageSymbolBase
    {
        private readonly MxGraphCanvas _mxGraphCanvas;

        internal MxGraphImageSymbol(MxGraphCanvas canvas, PointF position, SizeF size, Image image, int zIndex, bool addToCanvas)
            : base(canvas, position, size, image, zIndex, addToCanvas)
        {
            _mxGraphCanvas = canvas;
        }

        public override void DrawSymbol()
        {
            if (Image != null)
            {
                string base64;
                // The PNG bytes are read back and Base64 encoded inside the using block, so the
                // string is complete before the stream is disposed.
                using (var memoryStream = new MemoryStream())
                {
                    Image.Save(memoryStream, ImageFormat.Png);
                    base64 = Convert.ToBase64String(StreamUtility.ToByteArray(memoryStream));
                }

                var styleGenerator = new MxGraphStylesGenerator("image");
                styleGenerator.AddOrUpdate(mxConstants.STYLE_SHAPE, mxConstants.SHAPE_IMAGE);
                styleGenerator.AddOrUpdate(mxConstants.STYLE_IMAGE, "data:image/png," + base64);
                styleGenerator.AddOrUpdate(mxConstants.STYLE_FILLCOLOR, mxConstants.NONE);
                styleGenerator.AddOrUpdate(mxConstants.STYLE_STROKECOLOR, mxConstants.NONE);

                // Position and size are scaled by the canvas first, and ToRelative then maps the
                // scaled box for this symbol.
                var newPositionX = _mxGraphCanvas.Scale(Position.X);
                var newPositionY = _mxGraphCanvas.Scale(Position.Y);
                var relativeShapeDimension = MxGraphCanvas.ToRelative(
                    new RectangleF(newPositionX, newPositionY, _mxGraphCanvas.Scale(Size.Width), _mxGraphCanvas.Scale(Size.Height)), this);
                // The cell takes the next canvas id and this symbol's recursive id as its parent.
                var cell = _mxGraphCanvas.MxCell(null, _mxGraphCanvas.NextId, relativeShapeDimension, true, IdRecursive,
                    styleGenerator.ToStyle(), string.Empty, maxSize: SizeF.Empty);
                _mxGraphCanvas.MxGraphStreamWriter.WriteLine(cell);
            }
        }
    }
}
