/*
 * Renders the canvas's symbols into one PNG or EMF image written to a stream. The factory
 * overrides create bitmap-specific symbols, labels and shape elements, and each of them is handed
 * this canvas so it can later draw through RenderingGraphics. SaveImage passes the work to
 * WriteBinary. WriteBinary creates the target image, sets _renderingG to a Graphics on it with a
 * transform from diagram units to pixels, fills the background, draws each symbol with its labels
 * and then clears the field. The getter therefore only yields a Graphics while WriteBinary is
 * drawing; before that it throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    public class BitmapCanvas : CanvasBase
    {
        /// <summary>
        /// Holds the output surface's Graphics only while WriteBinary is drawing; it is null before
        /// then, so the element Draw methods can only run inside that window.
        /// </summary>
        private Graphics _renderingG;

        private const string IMAGE_EMF = "image/x-emf";
        private const string IMAGE_PNG = "image/png";

        /// <summary>
        /// Fixed at construction; it selects both the reported ContentType and the
        /// metafile-or-bitmap branch in WriteBinary.
        /// </summary>
        private bool _saveAsEmfFormat;

        /// <param name="saveAsEmfFormat">determines whether PNG or EMF format is used</param>
        public BitmapCanvas( bool saveAsEmfFormat )
        {
            _saveAsEmfFormat = saveAsEmfFormat;
        }

        /// <summary>
        /// Specifies the content type used for the GUI response
        /// </summary>
        public override String ContentType
        {
            get
            {
                if ( _saveAsEmfFormat )
                    return IMAGE_EMF;
                else
                    return IMAGE_PNG;
            }
        }

        public override bool HasBinaryResult { get { return true; } }

        /// <summary>
        /// Shared drawing surface for every element created by this canvas; the elements read it at
        /// the start of each Draw instead of receiving it as a parameter.
        /// </summary>
        protected internal Graphics RenderingGraphics
        {
            get
            {
                if ( _renderingG == null ) throw new InvalidOperationException( "RenderingGraphics has not been created." );
                return _renderingG;
            }
            set
            {
                // Going from one live Graphics straight to another is refused; a caller must set
                // null first, so an in-progress render cannot be silently redirected.
                if ( _renderingG != null && value != null ) throw new InvalidOperationException( "do not change the RenderingGraphics. Set null first." );
                _renderingG = value;
            }
        }

        #region Symbol creation methods

        /// <summary>
        /// Each factory below passes this canvas to the new object, which is how it later reaches
        /// RenderingGraphics.
        /// </summary>
        public override ISymbol CreateImage( PointF position, SizeF size, Image image, int zIndex, bool addToCanvas = true )
        {
            return new BitmapImageSymbol( this, position, size, image, zIndex, addToCanvas );
        }

        public override ISymbol CreateLines( PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId )
        {
            return new BitmapLinesSymbol( this, points, pen, startArrow, endArrow, cxnShapeId );
        }

        public override ISymbol CreatePolygon( PointF[] points, PenInfo pen, BrushInfo brush )
        {
            return new BitmapPolygonSymbol( this, points, pen, brush );
        }

        public override ISymbol CreateRectangle( PointF position, SizeF size, SizeF curvatureSize, PenInfo pen, BrushInfo brush )
        {
            return new BitmapRectangleSymbol( this, position, size, curvatureSize, pen, brush );
        }

        #endregion

        public override string RemoveInvalidLinks( string renderedDiagram, Predicate<String> isValidOriginKey )
        {
            // not implemented
            return renderedDiagram;
        }

        /// <summary>
        /// Only stream, scaling and clipBounds affect the output; the other parameters are accepted
        /// for the base signature and are not used here.
        /// </summary>
        public override void SaveImage( Stream stream, float scaling, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol, bool isInEditingMode, IDiagram referenceDiagram = null )
        {
            WriteBinary( stream, scaling, clipBounds );
        }

        internal override LabelBase CreateLabel()
        {
            return new BitmapLabel( this );
        }

        internal override ShapeElementBase CreateShapeEllipseElement( String geometryDefinition, Single positionX, Single positionY, Single tailX, Single tailY )
        {
            return new BitmapEllipseShapeElement( this, geometryDefinition, positionX, positionY, tailX, tailY );
        }

        internal override ShapeElementBase CreateShapeLineElement( String geometryDefinition, Single originX, Single originY, Single tailX, Single tailY )
        {
            return new BitmapLineShapeElement( this, geometryDefinition, originX, originY, tailX, tailY );
        }

        internal override ShapeElementBase CreateShapePathElement( String geometryDefinition, Single originX, Single originY, Single tailX, Single tailY )
        {
            return new BitmapPathShapeElement( this, geometryDefinition, originX, originY, tailX, tailY );
        }

        internal override ShapeElementBase CreateShapePolygonElement( String geometryDefinition, Single originX, Single originY, Single tailX, Single tailY )
        {
            return new BitmapPolygonShapeElement( this, geometryDefinition, originX, originY, tailX, tailY );
        }

        internal override ShapeElementBase CreateShapePolylineElement( String geometryDefinition, Single originX, Single originY, Single tailX, Single tailY )
        {
            return new BitmapPolylineShapeElement( this, geometryDefinition, originX, originY, tailX, tailY );
        }

        internal override ShapeElementBase CreateShapeRectangleElement( String geometryDefinition, Single originX, Single originY, Single tailX, Single tailY )
        {
            return new BitmapRectangleShapeElement( this, geometryDefinition, originX, originY, tailX, tailY );
        }

        /// <summary>
        /// Builds a rounded-rectangle outline from four corner arcs, each in a 2*rX by 2*rY box,
        /// joined by straight edges, going clockwise from the top-right corner. Example: left 0,
        /// top 0, width 100, height 50, rX 10, rY 5 gives a top-right arc box of (80, 0, 20, 10),
        /// swept from 270 to 360 degrees. Smoothing and pixel offset are changed only for this call
        /// and are restored in finally.
        /// </summary>
        internal void RoundedRectangle( Pen pen, Brush brush, float left, float top, float width, float height, float rX, float rY )
        {
            Graphics g = RenderingGraphics;
            SmoothingMode oldSmoothingMode = SmoothingMode.Default;
            PixelOffsetMode oldPixelOffsetMode = PixelOffsetMode.Default;
            GraphicsPath gp = null;

            // save current settings
            oldSmoothingMode = g.SmoothingMode;
            oldPixelOffsetMode = g.PixelOffsetMode;

            // set rendering quality
            g.SmoothingMode = SmoothingMode.None;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            try
            {
                // The first arc is added again at the end, so the last straight edge joins back
                // into the starting corner.
                gp = new GraphicsPath();
                gp.FillMode = FillMode.Winding; // avoid rounding problems, e.g. role symbol

                // top right corner
                gp.AddArc( ( left + width - ( 2f * rX ) ), top, ( 2f * rX ), ( 2f * rY ), 270, 90 );
                gp.AddLine( ( left + width ), ( top + rY ), left + width, top + height - rY );

                // right bottom corner
                gp.AddArc( ( left + width - ( 2f * rX ) ), ( top + height - ( 2f * rY ) ), ( 2f * rX ), ( 2f * rY ), 0, 90 );
                gp.AddLine( ( left + width - rX ), ( top + height ), ( left + rX ), ( top + height ) );

                // left bottom corner
                gp.AddArc( left, ( top + height - ( 2f * rY ) ), ( 2f * rX ), ( 2f * rY ), 90, 90 );
                gp.AddLine( left, top + height - rY, left, top + rY );

                // left top corner;
                gp.AddArc( left, top, ( 2f * rX ), ( 2f * rY ), 180, 90 );
                gp.AddLine( left + rX, top, ( left + width - rX ), top );

                // top right corner
                gp.AddArc( ( left + width - ( 2f * rX ) ), top, ( 2f * rX ), ( 2f * rY ), 270, 90 );

                // The fill comes first so the outline is painted over its edge; a null brush or
                // pen skips that pass.
                if ( brush != null )
                    g.FillPath( brush, gp );
                if ( pen != null )
                    g.DrawPath( pen, gp );
            }

            catch ( Exception ex )
            {
                // Failures are logged and not rethrown, so one bad shape does not abort the whole
                // image; finally still disposes the path and restores the settings.
                SystemEventLog.LogEvent( typeof( Evvitor.Base.Canvas.Base.AreaShapeElementBase ), TraceEventType.Error, 0, "{0}\r\n{1}", ex.Message, ex.StackTrace );
            }

            finally
            {
                if ( gp != null )
                {
                    gp.Dispose();
                    gp = null;
                }

                // restore old settings
                g.SmoothingMode = oldSmoothingMode;
                g.PixelOffsetMode = oldPixelOffsetMode;
            }
        }

        /// <summary>
        /// Creates the target image from the clip bounds, draws into it through _renderingG, then
        /// either repairs the metafile already written to the stream or encodes the bitmap as PNG.
        /// A zero width or height becomes 10 units, so neither the metafile nor the bitmap is
        /// created empty.
        /// </summary>
        private void WriteBinary( Stream stream, Single scaling, RectangleF clipBounds )
        {
            HDC hdc = null;
            Image image = null;

            try
            {
                // Pixels per unit (1/10 mm) at the scaling, unrounded as the SVG canvas takes it:
                // 1 gives 72/254, which a floor would make 0 and the bitmap empty.
                Single pixelFactor = GraphicUtility.ToPixel( scaling );

                // ensure non-zero width/height for clip bounds
                // use a suitable default size - 10 millimeters - for a 100% scaled diagram (=1:1 factor:scaling)
                if ( clipBounds.Width == 0 ) clipBounds.Width = 10;
                if ( clipBounds.Height == 0 ) clipBounds.Height = 10;

                // Remembered before the metafile starts writing to the stream, so the header
                // repair can find where the EMF data begins.
                long streamPosition = stream.Position;
                RectangleF metafileBounds = RectangleF.Empty;
                if ( _saveAsEmfFormat )
                {
                    hdc = new HDC();
                    metafileBounds = clipBounds;
                    metafileBounds.X = 0;
                    metafileBounds.Y = 0;
                    // Dividing by 10/scaling turns tenths of a millimetre into millimetres at the
                    // given scaling: a width of 2000 at scaling 1 gives 200 mm, and at scaling 2
                    // gives 400 mm.
                    metafileBounds.Width = metafileBounds.Width / (10 / scaling);
                    metafileBounds.Height = metafileBounds.Height / (10 / scaling);
                    image = new Metafile( stream, hdc.Handle, metafileBounds, MetafileFrameUnit.Millimeter );           
                }
                else
                {
                    // Rounded up, so a partial pixel still fits: a width of 1000 at scaling 1 is
                    // 1000 * 72/254 ≈ 283.46, which becomes 284 pixels.
                    int bitmapWidth = (int)Math.Ceiling( clipBounds.Width * pixelFactor );
                    int bitmapHeight = (int)Math.Ceiling( clipBounds.Height * pixelFactor );
                    try
                    {
                        image = new Bitmap( bitmapWidth, bitmapHeight );
                    }
                    catch ( Exception ex )
                    {
                        SystemEventLog.LogEvent( GetType(), TraceEventType.Warning, 0, "Error creating bitmap (w={0}, h={1}): {2}", bitmapWidth, bitmapHeight, ex.Message );
                        SystemEventLog.LogEvent( GetType(), TraceEventType.Verbose, 0, "{0}", ex.StackTrace );
                        // The failure is logged with the requested size and then rethrown, so the
                        // caller still sees it.
                        throw;
                    }
                }

                // A separate 1x1 surface with no transform is passed to the symbol drawing, so
                // that work stays independent of the scaled output transform.
                using ( Bitmap measuringBitmap = new Bitmap( 1, 1 ) )
                using ( Graphics measuringG = Graphics.FromImage( measuringBitmap ) )
                using ( _renderingG = Graphics.FromImage( image ) )
                {
                    _renderingG.PageUnit = GraphicsUnit.Display;
                    _renderingG.TranslateTransform( -clipBounds.X, -clipBounds.Y ); // translate the current origin to the diagram origin - just like CSS svg viewbox
                    // The scale is appended after the translation, so a diagram point is first
                    // shifted by the clip origin and then scaled: (clip.X, clip.Y) lands on pixel
                    // (0, 0).
                    _renderingG.ScaleTransform( pixelFactor, pixelFactor, MatrixOrder.Append );

                    if ( _saveAsEmfFormat )
                    {
                        // Only the metafile is clipped; the bitmap is already sized to the clip
                        // bounds.
                        _renderingG.SetClip( clipBounds );
                    }

                    // draw background
                    if ( !Background.IsEmpty && Background.Color.A > 0 )
                    {
                        using ( Brush backgroundBrush = Background.ToBrush( clipBounds ) )
                        {
                            _renderingG.FillRectangle( backgroundBrush, clipBounds );
                        }
                    }
                    else
                    {
                        // A missing or fully transparent background becomes opaque white rather
                        // than leaving the image transparent.
                        _renderingG.Clear( Color.White );
                    }
                    
                    // Symbols are drawn in the order of _symbols, so later ones paint over earlier
                    // ones.
                    foreach ( SymbolBase symbol in _symbols )
                    {
                        DrawSymbolWithLabels( symbol, measuringG, RectangleF.Empty );
                    }

                    // The using statement keeps its own reference to the Graphics, so clearing the
                    // field still lets it be disposed, and afterwards RenderingGraphics throws
                    // again.
                    _renderingG = null;
                }

                // repair metafile header - the .NET framework creates buggy or broken headers
                if (_saveAsEmfFormat)
                {
                    // The metafile has already streamed its records into the stream, so after the
                    // header fix-up at the remembered position the method returns without calling
                    // Save.
                    MetafileUtility.RepairMetafileHeader(stream, streamPosition, metafileBounds);
                    return;
                }

                // Reached only for the bitmap branch, which is encoded into the stream here.
                image.Save( stream, _saveAsEmfFormat ? ImageFormat.Emf : ImageFormat.Png );
            }
            finally
            {
                // Runs on success and on failure, releasing the image and, for EMF, the
                // device-context helper.
                if ( image != null )
                    image.Dispose();

                hdc?.Dispose();
            }
        }
    }
}
