/*
 * Writes a bitmap image symbol into the SVG output as a `<use>` element that points at a shared
 * image id. DrawSymbol resizes the image to the symbol's logical size and encodes it as PNG. The
 * base64 text of those bytes is the key into the canvas's ImageSymbolIds map. The first image with
 * given bytes stores a new short GUID id together with its scaled width and height; later
 * identical images get the same id back. Only the reference and its scaled position are written,
 * and the bytes go straight to the writer's base stream after a flush.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using Evvitor;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    [DebuggerDisplay("Image, Position = {Position}, Size = {Size}")]
    public class SvgImageSymbol : ImageSymbolBase
    {
        /// <summary>
        /// Slots of this `&lt;image&gt;` template: {0} base64 PNG data, {1} element id, {2}/{3} x
        /// and y, {4}/{5} width and height, {6} z-index. preserveAspectRatio="none" stretches the
        /// bitmap to exactly that box.
        /// </summary>
        internal const string SvgOleImage = "<image xmlns:xlink=\"http://www.w3.org/1999/xlink\" xlink:href=\"data:image/png;base64,{0}\" id=\"{1}\" x=\"{2}\" y=\"{3}\" width=\"{4}\" height=\"{5}\" preserveAspectRatio=\"none\" style=\"z-index:{6};\" />";
        /// <summary>
        /// {0} is "#" plus the cached image id, and {1}/{2} are the scaled, snapped position. The
        /// element carries no size; width and height are kept beside the id in ImageSymbolIds.
        /// </summary>
        internal const string SvgUseImage = "<use xmlns:xlink=\"http://www.w3.org/1999/xlink\" xlink:href=\"{0}\"  x=\"{1}\" y=\"{2}\" />";
        private SvgCanvas _svgCanvas;
        #region constructors and destructor
        internal SvgImageSymbol(SvgCanvas canvas,
                                PointF position, SizeF size,
                                Image image, Int32 zIndex,
                                Boolean addToCanvas)
          : base(canvas, position, size, image, zIndex, addToCanvas)
        {
            _svgCanvas = canvas;
        }
        #endregion

        // Draws the image symbol
        public override void DrawSymbol()
        {
            var writer = _svgCanvas.SvgStreamWriter;
            var scaling = _svgCanvas.Scaling;

            // A symbol without an image writes nothing at all.
            if (Image != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    var width = GraphicUtility.ToPixel(Size.Width * scaling, GraphicUtility.RoundingType.Fractional);
                    var height = GraphicUtility.ToPixel(Size.Height * scaling, GraphicUtility.RoundingType.Fractional);

                    // The bitmap is sized from the unscaled Size, truncated to whole pixels. For
                    // example, 40.7 x 20.2 gives a 40 x 20 PNG. The cache key therefore depends on
                    // the logical size and not on the canvas scaling.
                    using (var resized = Image.ResizeImage((int)Size.Width, (int)Size.Height))
                        resized.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    var posX = GraphicUtility.ToPixel(Position.X * scaling, GraphicUtility.RoundingType.Multiple);
                    var posY = GraphicUtility.ToPixel(Position.Y * scaling, GraphicUtility.RoundingType.Multiple);
                    // The value tuple, including a fresh GUID, is built on every call. When these
                    // PNG bytes are already a key, the id stored for their first occurrence is
                    // returned, together with the width and height recorded then.
                    var imageId = _svgCanvas.ImageSymbolIds.GetOrAdd(Convert.ToBase64String(ms.ToByteArray()),
                                                                     (GuidUtility.ToShortGuidString(Guid.NewGuid()), width,
                                                                      height)).Item1;
                    var useImage = String.Format(CultureInfo.InvariantCulture, SvgUseImage, "#" + imageId, posX, posY);

                    var bytes = _svgCanvas.Encoding.GetBytes(useImage);
                    // The writer is flushed first because the element's bytes go to BaseStream
                    // directly. Otherwise, text still buffered from earlier WriteLine calls would
                    // end up after this element. The bytes use the canvas Encoding so that they
                    // match the writer's text.
                    writer.Flush();
                    writer.BaseStream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
