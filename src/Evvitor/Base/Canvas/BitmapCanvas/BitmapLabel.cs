/*
 * Draws a label attached to a symbol, either as styled text or, when the label holds a sub-symbol,
 * by drawing that symbol in the label's place. Draw works out the label's bounds relative to the
 * parent symbol, shifts them into canvas coordinates, optionally paints a note background for text
 * labels, and then hands off to DrawText or to the canvas's DrawSymbolWithLabels. Text is measured
 * with one font and drawn with a second font whose height is corrected, and rotated labels are
 * re-anchored to the shape's port before drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    internal class BitmapLabel : LabelBase
    {
        private readonly BitmapCanvas _bitmapCanvas;

        public BitmapLabel(BitmapCanvas canvas)
            : base(canvas)
        {
            _bitmapCanvas = canvas;
        }

        /// <summary>
        /// The g parameter is used for measuring and for the sub-symbol call, while all painting
        /// goes to the canvas's RenderingGraphics.
        /// </summary>
        public override void Draw(SymbolBase parentSymbol, RectangleF sourceSymbolBounds, RectangleF targetSymbolBounds, Graphics g, RectangleF portBounds, ref Single renderedPortHeight, RectangleF clipBounds)
        {
            PointF parentSymbolPosition = parentSymbol.Position;
            SizeF parentSymbolSize = parentSymbol.Size;
            // Segment points are passed on only for line symbols; other parents are placed by
            // position and size alone.
            PointF[] parentSymbolLineSegmentPoints = parentSymbol is LinesSymbolBase ? parentSymbol.Points : null;
            Graphics renderingG = _bitmapCanvas.RenderingGraphics;

            if ( !String.IsNullOrEmpty( PlainText ) || Symbol != null )
            {
                // Text in a transparent colour would be invisible, so such a label is skipped; a
                // label that holds a sub-symbol is still drawn.
                if ( Font.Color == Color.Transparent && Symbol == null )
                {
                    return;
                }

                Font measuringFont = null;
                Font renderingFont = null;
                try
                {
                    this.DetermineFonts( out measuringFont, out renderingFont );

                    String modifiedText;
                    RectangleF bounds;
                    PointF shapePortAnchor;
                    AnchorDirections anchorDirections;

                    // Returns the bounds relative to the parent symbol, the possibly changed text,
                    // and the anchor point and directions used later to place rotated text.
                    CalculateDrawingBounds(
                        /* CalculateBoundsParameters: */
                        parentSymbolPosition, parentSymbolSize, parentSymbolLineSegmentPoints,
                        sourceSymbolBounds, targetSymbolBounds,
                        g, measuringFont, portBounds, ref renderedPortHeight,
                        /* End CalculateBoundsParameters */
                        out modifiedText, out bounds, out shapePortAnchor, out anchorDirections
                        );
                    // Moves the relative bounds and anchor into canvas coordinates by adding the
                    // parent's position.
                    bounds.Offset( parentSymbolPosition );
                    shapePortAnchor = AddPointF( shapePortAnchor, parentSymbolPosition );

                    // The note background is painted only when the pen or the brush has a visible
                    // colour, and only for text labels.
                    if (
                        ( !NotePen.IsEmpty && !NotePen.Color.IsEmpty && NotePen.Color != Color.Transparent ) ||
                        ( !NoteBrush.IsEmpty && !NoteBrush.Color.IsEmpty && NoteBrush.Color != Color.Transparent )
                    )
                    {
                        if ( Symbol == null )
                        {
                            bounds = this.RenderNodeBackground( renderingG, bounds );
                        }
                    }

                    // are we a labelHolder
                    if ( Symbol != null )
                    {
                        // better would be this.Parent.Position -> changes a lot, so keep severance package compatibility
                        Symbol.ParentSymbol = parentSymbol;
                        // The sub-symbol is placed at the label's top-left corner and knows its
                        // parent before it is drawn.
                        Symbol.Position = new PointF( bounds.X, bounds.Y );

                        _bitmapCanvas.DrawSymbolWithLabels( Symbol /* the label's sub-symbol */, g, bounds /* the label's sub-symbol's RenderedLinesSymbolClippingBounds */ );
                    }
                    else
                    {
                        DrawText( renderingG, renderingFont, modifiedText, bounds, shapePortAnchor, anchorDirections );
                    }
                }
                finally
                {
                    // Both fonts are created in DetermineFonts for this call only, so they are
                    // released here even if drawing throws.
                    if ( measuringFont != null ) measuringFont.Dispose();
                    if ( renderingFont != null ) renderingFont.Dispose();
                }
            }
        }

        // determine the font to measure the label size and a font have to draw the label.
        // possibility exists that these two are the same font.
        private void DetermineFonts(out System.Drawing.Font measuringFont, out System.Drawing.Font renderingFont )
        {
            // The measuring font uses the label's font unchanged, so measured sizes match the
            // stored font.
            measuringFont = this.Font.ToFont();

            // the ArisConformingFontSizeCorrectionFactor replicates the degredation of font sizes within the Modellit UIs
            FontInfo modifiedFontInfo;
            modifiedFontInfo = new FontInfo();
            using ( Font tmpFont = this.Font.ToFont() )
            {
                tmpFont.ToLogFont( modifiedFontInfo.LogFont );
            }

            // The log-font height is multiplied by the correction factor, converted by ToLoMetric
            // rounding down, and cast to int; only the rendering font gets this smaller height.
            modifiedFontInfo.LogFont.Height = (int)GraphicUtility.ToLoMetric( modifiedFontInfo.LogFont.Height * ArisConformingFontSizeCorrectionFactor, GraphicUtility.RoundingType.Floor );
            renderingFont = modifiedFontInfo.ToFont();
        }

        private void DrawText( Graphics renderingG, Font renderingFont, String modifiedText, RectangleF bounds, PointF shapePortAnchor, AnchorDirections labelAnchorDirections )
        {
            // Draws the text with a single line and the label's alignment. Unrotated text goes
            // straight into bounds; rotated text is re-anchored and drawn through a temporary
            // transform.
            SolidBrush brush = new SolidBrush( Font.Color );

            try
            {
                StringFormat stringFormat = new StringFormat( StringFormat.GenericTypographic );
                switch ( Alignment )
                {
                    case AttributeDisplayAlignment.Left:
                        stringFormat.Alignment = StringAlignment.Near;
                        break;

                    case AttributeDisplayAlignment.Right:
                        stringFormat.Alignment = StringAlignment.Far;
                        break;

                    default:
                        stringFormat.Alignment = StringAlignment.Center;
                        break;
                }

                // Wrapping is turned off and line limiting removed, so text keeps to the single
                // line measured earlier instead of being broken or cut by the box height.
                stringFormat.FormatFlags &= ~StringFormatFlags.LineLimit;
                stringFormat.FormatFlags |= StringFormatFlags.NoWrap;

                // A rotation within float.Epsilon of zero is treated as none and skips the
                // transform work.
                if ( Math.Abs( this.Rotation ) <= float.Epsilon )
                {
                    renderingG.DrawString( modifiedText, renderingFont, brush, bounds, stringFormat );
                    return;
                }

                // build the original rectangle
                Dictionary<int, PointF> rectanglePoints = new Dictionary<int, PointF>();
                // Keys 0–3 are the corners, from top-left going counter-clockwise, and key 4 is
                // the centre; the helpers transform all five together.
                rectanglePoints.Add( 0, new PointF( bounds.X, bounds.Y ) ); // TL
                rectanglePoints.Add( 1, new PointF( bounds.X, bounds.Y + bounds.Height ) ); // BL
                rectanglePoints.Add( 2, new PointF( bounds.X + bounds.Width, bounds.Y + bounds.Height ) ); // BR
                rectanglePoints.Add( 3, new PointF( bounds.X + bounds.Width, bounds.Y ) ); // TR
                rectanglePoints.Add( 4, new PointF( bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2 ) ); // Center

                // apply rotation                
                LabelBase.Rotate( rectanglePoints, this.Rotation );

                // find a suitable translation to get the label into the shape's port
                PointF translationShift = LabelBase.FindTranslation( rectanglePoints, shapePortAnchor, labelAnchorDirections );
                // After rotating, the shift that puts the label against the port anchor in the
                // given directions is applied to every point.
                LabelBase.Translate( rectanglePoints, translationShift );

                // make a rectangle out of our transformed points
                PointF unscaledXMiddleYTopPoint = new PointF( rectanglePoints[0].X, rectanglePoints[0].Y );

                // see code analysis CA2122
                GraphicsState savedState = renderingG.Save();
                // The origin is moved to the rotated top-left corner and the axes are then
                // rotated, so text drawn at (0, 0) with the original size comes out rotated in
                // place; Restore undoes both changes.
                renderingG.TranslateTransform( unscaledXMiddleYTopPoint.X, unscaledXMiddleYTopPoint.Y );
                renderingG.RotateTransform( (Single)this.Rotation );

                // the size of the rectangle has not changed.
                RectangleF translatedtRectangle = new RectangleF( new PointF( 0, 0 ), bounds.Size );

                // the actual drawing
                renderingG.DrawString( modifiedText, renderingFont, brush, translatedtRectangle, stringFormat );

                // restore unrotated status
                renderingG.Restore( savedState );
            }
            finally
            {
                if ( brush != null ) (brush as IDisposable).Dispose();
            }
        }

        /// <summary>
        /// Pads the label bounds by 30 by 20 units for the background box. The default offset is
        /// (-15, -10), which centres the padding; left alignment doubles X to (-30, -10), and right
        /// alignment makes it (-15, 0). Example: bounds (100, 50, 60, 12) with default alignment
        /// give a box of (85, 40, 90, 32).
        /// </summary>
        private RectangleF RenderNodeBackground( Graphics renderingG, RectangleF bounds )
        {
            const Int32 bgIncrementOffsetWidth = 30;
            const Int32 bgIncrementOffsetHeight = 20;
            Size bgIncrementSize = new Size( bgIncrementOffsetWidth, bgIncrementOffsetHeight );

            Point bgIncrementPosition = new Point( -bgIncrementSize.Width / 2, -bgIncrementSize.Height / 2 );

            if ( Alignment == AttributeDisplayAlignment.Left )
                bgIncrementPosition.X *= 2;

            else if ( Alignment == AttributeDisplayAlignment.Right )
                bgIncrementPosition.Y = 0;

            RectangleF newBounds = new RectangleF( bounds.X + bgIncrementPosition.X, bounds.Y + bgIncrementPosition.Y, bounds.Width + bgIncrementSize.Width, bounds.Height + bgIncrementSize.Height );

            // fill labelBounds if brush definition is present
            if ( !NoteBrush.IsEmpty && !NoteBrush.Color.IsEmpty && NoteBrush.Color != Color.Transparent )
            {
                using ( Brush convertedBrush = NoteBrush.ToBrush() )
                {
                    renderingG.FillRectangle( convertedBrush, newBounds );
                }
            }

            // draw bounding box around node label if pen definition is present
            if ( !NotePen.IsEmpty && !NotePen.Color.IsEmpty && NotePen.Color != Color.Transparent )
            {
                using ( Pen convertedPen = NotePen.ToPen() )
                {
                    renderingG.DrawRectangle( convertedPen, newBounds.X, newBounds.Y, newBounds.Width, newBounds.Height );
                }
            }

            // The bounds passed in are returned unchanged, so the padding affects only the painted
            // box and not where the text is placed.
            return bounds;
        }
    }
}
