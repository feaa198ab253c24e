/*
 * Draws an ellipse shape element onto the owning BitmapCanvas's current Graphics. Brush and pen
 * settings are resolved either from the supplied info triples or from the element's own explicit
 * values. The ellipse's placement comes from the formula points, which are scaled into the shape's
 * dimension rectangle; without formula points, nothing is drawn.
 */
using System;
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    internal class BitmapEllipseShapeElement : EllipseShapeElementBase
    {
        private BitmapCanvas _bitmapCanvas;

        public BitmapEllipseShapeElement( BitmapCanvas canvas, String geometryDefinition, Single originX, Single originY, Single tailX, Single tailY )
            : base( canvas, geometryDefinition, originX, originY, tailX, tailY )
        {
            _bitmapCanvas = canvas;
        }

        internal override void Draw( RectangleF shapeDimension, BrushInfoTriple brushInfoTriple, PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol )
        {
            // cache the graphics variable - it is volatile during the rendering process
            Graphics g = _bitmapCanvas.RenderingGraphics;

            // fetch pen and brush information
            BrushInfo fillBrushInfo;
            BrushInfo fillBrushInfo2;
            // With a triple, both fill colours are resolved from it by their predefined index.
            // Without one, only the explicit colours are used.
            if ( brushInfoTriple != null )
            {
                fillBrushInfo = DertermineBrushInfo( brushInfoTriple, _predefinedBrushColorIndex, _explicitPredefinedBrushColor );
                fillBrushInfo2 = DertermineBrushInfo( brushInfoTriple, _predefinedBrushColorIndex2, _explicitPredefinedBrushColor2 );
            }
            else
            {
                fillBrushInfo = new BrushInfo( null, null, _explicitPredefinedBrushColor, null );
                fillBrushInfo2 = new BrushInfo( null, null, _explicitPredefinedBrushColor2, null );
            }

            Color color;
            if ( penInfoTriple != null )
            {
                color = ToColor( penInfoTriple, PenColorIndex, PenColor );
            }
            else
            {
                color = PenColor;
            }

            Single width;
            if ( penInfoTriple != null )
            {
                width = ToPenWidth( penInfoTriple, PenWidthIndex, PenWidth );
            }
            else
            {
                width = PenWidth;
            }

            // create pen struct if color is provided
            Pen pen = null;
            // An empty colour means no outline, so pen stays null and only the fill is drawn.
            if ( color != Color.Empty )
            {
                pen = new Pen( color, width );
                pen.StartCap = StartLineCap;
                pen.EndCap = EndLineCap;
                pen.LineJoin = _numLineJoin; // Quickfix Shape-Editor LineJoin-Fehler
                if ( DashArray != null )
                {
                    // optional dash definition
                    pen.DashPattern = DashArray;
                    pen.DashStyle = DashStyle;
                }
            }

            Brush brush = null;

            // define the alignment
            if ( FormulaPoints != null )
            {
                // An empty dimension falls back to the element's own origin-to-tail rectangle,
                // which is its initial position.
                if ( shapeDimension.Equals( RectangleF.Empty ) )
                {
                    // initial position
                    shapeDimension = new RectangleF( OriginX, OriginY, TailX - OriginX, TailY - OriginY );
                }

                // translate formula points (center point and radii)
                PointF[] renderingPoints = FormulaPoint.ToPointFArray( FormulaPoints, shapeDimension.Left, shapeDimension.Top, shapeDimension.Width, shapeDimension.Height, 1 );

                // renderingPoints[0] is the centre and renderingPoints[1] the radii, so the
                // bounding box is the centre minus the radii with twice the radii as its size.
                // Example: centre (50, 30) and radii (20, 10) give the box (30, 20, 40, 20).
                RectangleF rectangle = new RectangleF( renderingPoints[0].X - renderingPoints[1].X, renderingPoints[0].Y - renderingPoints[1].Y, renderingPoints[1].X * 2, renderingPoints[1].Y * 2 );

                // define and draw the geometry
                brush = GetBrush( rectangle, shapeDimension, fillBrushInfo, fillBrushInfo2 );

                // The fill comes first so the outline stays visible on top; each pass runs only if
                // its brush or pen exists.
                if ( brush != null )
                    g.FillEllipse( brush, rectangle );

                if ( pen != null )
                    g.DrawEllipse( pen, rectangle );
            }

            // Both GDI+ objects were created for this call only and are released here.
            if ( pen != null )
            {
                pen.Dispose();
                pen = null;
            }
            if ( brush != null )
            {
                brush.Dispose();
                brush = null;
            }
        }
    }
}
