using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.Document.Utilities
{
    /// <summary>
    /// Provides utility methods for image processing.
    /// </summary>
    public static class GraphicsUtility
    {
        /// <summary>
        /// Sets up a two-dimensional array indicating the bounds of tiles, defined by the specified arguments. 
        /// </summary>
        /// <param name="original">The original image that will be tiled.</param>
        /// <param name="maxTileSize">The maximum size of the tiles in mm (original image units respectively, if image is resolution free.)</param>
        /// <param name="tileOverlapping">The tile to tile overlapping in mm (original image units respectively, if image is resolution free.)</param>
        /// <param name="start">The starting quadrant.</param>
        /// <param name="next">The quadrant in which succeeding tiles are to be created.</param>
        /// <returns>A two-dimensional array of RectangleF</returns>
        /// <remarks>Clockwise quadrant definition
        /// <code>
        /// --------------------------
        /// |            |            |
        /// |   TopLeft  |  TopRight  |
        /// |            |            |
        /// |------------|------------|
        /// |            |            |
        /// | BottomLeft | BottomRight|
        /// |            |            |
        /// --------------------------
        /// </code>
        /// </remarks>
        public static RectangleF[,] CreateTiles(Image original, SizeF maxTileSize, SizeF tileOverlapping, Quadrant start, Quadrant next)
        {
            // The public Quadrant values are reinterpreted as bit flags: bit 0 selects right over
            // left, bit 1 selects bottom over top.
            QuadrantEx s = (QuadrantEx) start;
            QuadrantEx n = (QuadrantEx) next;
            // Exactly one axis must differ between start and next, so tiles advance either
            // horizontally or vertically from the start corner.
            bool lrChanging = ((s & QuadrantEx._LeftRightMask) != (n & QuadrantEx._LeftRightMask));
            bool tbChanging = ((s & QuadrantEx._TopBottomMask) != (n & QuadrantEx._TopBottomMask));

            // Equal starts, or diagonal moves where both axes change, leave no single direction of
            // travel and are rejected.
            if (tbChanging == lrChanging)
            {
                throw new ArgumentException();
            }

            // An overlap of half a tile or more would make the step per tile zero or negative, so
            // such values and negative ones fall back to no overlap.
            if ((tileOverlapping.Width < 0) || (tileOverlapping.Width >= (maxTileSize.Width / 2)))
            {
                tileOverlapping.Width = 0;
            }

            if ((tileOverlapping.Height < 0) || (tileOverlapping.Height >= (maxTileSize.Height / 2)))
            {
                tileOverlapping.Height = 0;
            }

            RectangleF[,] tileBounds = null; // rows, columns
            GraphicsUnit unit = GraphicsUnit.Millimeter;
            // The measured bounds are discarded below; the image size is always taken as pixels at
            // 72 per inch, e.g. 720 px gives 254 mm.
            RectangleF originalBounds = original.GetBounds(ref unit);
            // Reset because GetBounds may overwrite the unit through the ref argument, and the
            // branch below requires millimetres.
            unit = GraphicsUnit.Millimeter;
            originalBounds = new RectangleF(0,
                0,
                (((float) original.Width)/72)*25.4f,
                (((float) original.Height)/72)*25.4f);

            // A zero or negative tile size would divide by zero or loop backwards, so tileBounds
            // stays null and null is returned.
            if (unit == GraphicsUnit.Millimeter && maxTileSize.Width > 0 && maxTileSize.Height > 0)
            {
                // transforming from mm to 0.1mm
                SizeF size = new SizeF(originalBounds.Width*10, originalBounds.Height*10);

                // The 0.1 added to the step keeps an exact multiple from producing an extra empty
                // tile, e.g. 2540 wide, 1000 tiles, 100 overlap: 2540 / 900.1 rounds up to 3
                // columns.
                int columns = Math.Abs((int) Math.Ceiling(size.Width/(maxTileSize.Width - tileOverlapping.Width + 0.1)));
                int rows = Math.Abs((int) Math.Ceiling(size.Height/(maxTileSize.Height - tileOverlapping.Height + 0.1)));

                // When travelling vertically the first dimension indexes columns, so tileBounds[i,
                // j] is always ordered outer-then-inner along the travel direction.
                if (tbChanging)
                {
                    tileBounds = new RectangleF[columns, rows];
                }
                else
                {
                    tileBounds = new RectangleF[rows, columns];
                }

                // These hold the remaining extent still to cover, measured from the start corner;
                // each tile consumes one step of tile size minus overlap.
                float maxTileWidth = size.Width;
                float maxTileHeight = size.Height;

                for (int rowIndex = 0; rowIndex < tileBounds.GetLength(0); rowIndex++)
                {
                    // The outer index walks the axis perpendicular to travel; its remaining extent
                    // is reduced once per outer step and the travel axis is reset.
                    if (tbChanging)
                    {
                        maxTileWidth -= (rowIndex > 0) ? maxTileSize.Width - tileOverlapping.Width : 0;
                        maxTileHeight = size.Height;
                    }
                    else
                    {
                        maxTileWidth = size.Width;
                        maxTileHeight -= (rowIndex > 0) ? maxTileSize.Height - tileOverlapping.Height : 0;
                    }

                    for (int columnIndex = 0; columnIndex < tileBounds.GetLength(1); columnIndex++)
                    {
                        // The remaining extent on the travel axis is not reset, so inner steps
                        // accumulate from the outer iteration's starting value.
                        if (tbChanging)
                        {
                            maxTileHeight -= (columnIndex > 0) ? maxTileSize.Height - tileOverlapping.Height : 0;
                        }
                        else
                        {
                            maxTileWidth -= (columnIndex > 0) ? maxTileSize.Width - tileOverlapping.Width : 0;
                        }

                        float x = 0;
                        // Starting on the left, x grows with consumed width; starting on the
                        // right, tiles are placed from the far edge back towards zero.
                        if ((s & QuadrantEx.TopRight) == 0)
                        {
                            x = size.Width - maxTileWidth;
                        }
                        else
                        {
                            // The last tile on a right-hand start is clamped to x = 0 and shrinks
                            // instead of extending past the image.
                            x = (maxTileWidth > maxTileSize.Width) ? maxTileWidth - maxTileSize.Width : 0;
                        }

                        float y = 0;
                        if ((s & QuadrantEx.BottomLeft) == 0)
                        {
                            y = size.Height - maxTileHeight;
                        }
                        else
                        {
                            y = (maxTileHeight > maxTileSize.Height) ? maxTileHeight - maxTileSize.Height : 0;
                        }

                        // Tiles are never larger than maxTileSize, and the final tile on each axis
                        // takes only what remains.
                        tileBounds[rowIndex, columnIndex] = new RectangleF(x, y,
                                                                           (maxTileWidth > maxTileSize.Width)
                                                                               ? maxTileSize.Width
                                                                               : maxTileWidth,
                                                                           (maxTileHeight > maxTileSize.Height)
                                                                               ? maxTileSize.Height
                                                                               : maxTileHeight);
                    }
                }
            }

            return tileBounds;
        }

        /// <summary>
        /// Returns the tile at the specified border and
        /// reports back the actual tile bounds.
        /// </summary>
        /// <param name="original">The original image, which is sliced out</param>
        /// <param name="tileBounds">The requested tile bounds, which may be adjusted due to internal scaling.</param>
        /// <param name="tileImageFormat">The image format which is used for resulting byte array.</param>
        /// <returns>The encoded tile.</returns>
        public static ImageData GetTile(Image original, ref RectangleF tileBounds, ImageFormat tileImageFormat)
        {
            // Converts 0.1 mm units to points: 254 tenths of a millimetre make one inch of 72
            // points.
            float mm2MetafileUnit = 72 / 254F;

            // A minimum of 1 mm per side keeps the metafile frame and bitmap from being
            // zero-sized; the adjusted bounds reach the caller through ref.
            if (tileBounds.Width < 10)
            {
                tileBounds.Width = 10;
            }

            if (tileBounds.Height < 10)
            {
                tileBounds.Height = 10;
            }

            using (MemoryStream metafileData = new MemoryStream())
            {
                using (MemoryStream imageBitmapData = new MemoryStream())
                {
                    // Creating a dummy HDC because we need an hdc to draw on
                    // Create the metafile using this hdc
                    using (HDC hdc = new HDC())
                    {
                        // Targeted Size is 0.1mm. Targeted Frame Unit is mm
                        RectangleF metafileBounds = new RectangleF(0, 0, tileBounds.Width / 10,
                            tileBounds.Height / 10);
                        // Recording against a reference device context lets the frame be given in
                        // millimetres, tile size divided by 10.
                        using (Metafile metafile = new Metafile(metafileData, hdc.Handle, metafileBounds,
                            MetafileFrameUnit.Millimeter))
                        {
                            // store the metafile start position
                            long fileStartPos = metafileData.Position;

                            // get base dpi from metafile
                            float dpiBaseX;
                            float dpiBaseY;

                            using (Graphics imgGraphics = Graphics.FromImage(metafile))
                            {
                                dpiBaseX = imgGraphics.DpiX;
                                dpiBaseY = imgGraphics.DpiY;

                                // Identify original scaling operation
                                float scalingX;
                                float scalingY;

                                // When no earlier scaling is known, identity scaling is used so
                                // the transforms below cancel out.
                                if (!MetafileUtility.GetLastScalingValues(out scalingX, out scalingY))
                                {
                                    scalingX = scalingY = 1;
                                }

                                // Describing and ensuring big enough fill painting
                                imgGraphics.PageUnit = GraphicsUnit.Display;

                                // Only raster targets get this pre-scale; together with the
                                // inverse scale below it leaves metafile output unscaled.
                                if (tileImageFormat != ImageFormat.Emf &&
                                    tileImageFormat != ImageFormat.Wmf)
                                {
                                    imgGraphics.ScaleTransform(scalingX, scalingY);
                                }

                                // Draw original image portion
                                imgGraphics.TranslateTransform((-tileBounds.X*mm2MetafileUnit),
                                    (-tileBounds.Y*mm2MetafileUnit));
                                // Clipping to the tile in source coordinates keeps neighbouring
                                // image content out of the recorded output.
                                imgGraphics.SetClip(new RectangleF(tileBounds.X*mm2MetafileUnit,
                                    tileBounds.Y*mm2MetafileUnit, tileBounds.Width*mm2MetafileUnit,
                                    tileBounds.Height*mm2MetafileUnit));

                                imgGraphics.ScaleTransform(1/scalingX, 1/scalingY);

                                imgGraphics.DrawImage(original, 0, 0);
                            }

                            // repair metafile header
                            MetafileUtility.RepairMetafileHeader(metafileData, fileStartPos, metafileBounds);

                            if (tileImageFormat != ImageFormat.Emf
                                && tileImageFormat != ImageFormat.Wmf)
                            {
                                // Pixel size follows the metafile's base DPI, e.g. 1000 tenths mm
                                // at 96 dpi gives ceil(100 / 25.4 * 96) = 378 px.
                                using (Bitmap imageBitmap = new Bitmap(metafile,
                                    (int) Math.Ceiling(tileBounds.Width/254f*dpiBaseX),
                                    (int) Math.Ceiling(tileBounds.Height/254f*dpiBaseY)))
                                {
                                    imageBitmap.Save(imageBitmapData, tileImageFormat);
                                }
                            }
                        }
                    }

                    if ((tileImageFormat == ImageFormat.Emf) ||
                        (tileImageFormat == ImageFormat.Wmf))
                    {
                        return new ImageData(metafileData.ToArray(), tileImageFormat);
                    }
                    // Convert to target image type
                    return new ImageData(imageBitmapData.ToArray(), tileImageFormat);
                }
            }
        }

        #region Nested type: QuadrantEx

        internal enum QuadrantEx
        {
            /// <summary>
            /// The top left quadrant directive identifier.
            /// </summary>
            TopLeft = 0x00,

            /// <summary>
            /// The top right quadrant directive identifier.
            /// </summary>
            TopRight = 0x01,

            /// <summary>
            /// The bottom left quadrant directive identifier.
            /// </summary>
            BottomLeft = 0x02,

            /// <summary>
            /// The bottom right quadrant directive identifier.
            /// </summary>
            BottomRight = 0x03,

            /// <summary>
            /// Masks and flags share values with the quadrants; the zero-valued flags only document
            /// the cleared bit.
            /// </summary>
            _TopBottomMask = 0x02,
            _LeftRightMask = 0x01,

            __TopFlag = 0x00,
            __LeftFlag = 0x00,
            __RightFlag = 0x01,
            __BottomFlag = 0x02
        }

        #endregion
    }
}
