/*
 * Draws an image symbol by stretching its image into the rectangle given by its Position and Size
 * on the canvas's current Graphics.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using Evvitor.Base.Canvas.Base;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    [DebuggerDisplay( "Image, Position = {Position}, Size = {Size}" )]
    public class BitmapImageSymbol : ImageSymbolBase
    {
        private readonly BitmapCanvas _bitmapCanvas;

        internal BitmapImageSymbol( BitmapCanvas canvas, PointF position, SizeF size, Image image, Int32 zIndex, Boolean addToCanvas )
            : base( canvas, position, size, image, zIndex, addToCanvas )
        {
            _bitmapCanvas = canvas;
        }

        /// <summary>
        /// Valid only while the canvas is rendering, because RenderingGraphics throws otherwise.
        /// </summary>
        public override void DrawSymbol()
        {
            _bitmapCanvas.RenderingGraphics.DrawImage( Image, new RectangleF( Position, Size ) );
        }
    }
}
