/*
 * Draws a straight-line shape element onto the owning BitmapCanvas's current Graphics. The colour
 * and width come from the pen info triple if one is supplied, or from the element's own values
 * otherwise. The line runs between the first two points computed for the shape's dimension
 * rectangle.
 */
using System;
using System.Drawing;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    internal class BitmapLineShapeElement : LineShapeElementBase
    {
        private BitmapCanvas _bitmapCanvas;

        public BitmapLineShapeElement( BitmapCanvas canvas, String geometryDefinition, Single originX, Single originY, Single tailX, Single tailY )
            : base( canvas, geometryDefinition, originX, originY, tailX, tailY )
        {
            _bitmapCanvas = canvas;
        }

        internal override void Draw( RectangleF shapeDimension, BrushInfoTriple brushInfoTriple, PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol )
        {
            // cache the graphics variable - it is volatile during the rendering process
            Graphics g = _bitmapCanvas.RenderingGraphics;

            // fetch pen and brush information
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
            // An empty colour gives no pen, and without a pen nothing is drawn.
            if ( color != Color.Empty )
            {
                pen = new Pen( color, width );
                pen.StartCap = StartLineCap;
                pen.EndCap = EndLineCap;
                if ( DashArray != null )
                {
                    // optional dash definition
                    pen.DashPattern = DashArray;
                    pen.DashStyle = DashStyle;
                }
            }

            // An empty dimension falls back to the element's own origin-to-tail rectangle.
            if ( shapeDimension.Equals( RectangleF.Empty ) )
            {
                // initial position
                shapeDimension = new RectangleF( OriginX, OriginY, TailX - OriginX, TailY - OriginY );
            }

            PointF[] renderingPoints = Points( shapeDimension, 1 );

            // define and draw the geometry
            if ( renderingPoints != null && renderingPoints.Length > 1 && pen != null )
            {
                // Only the first two computed points are used; fewer than two points, or no pen,
                // draws nothing.
                g.DrawLine( pen, renderingPoints[0].X, renderingPoints[0].Y, renderingPoints[1].X, renderingPoints[1].Y );
            }

            // The pen exists only for this call and is released here.
            if ( pen != null )
            {
                pen.Dispose();
                pen = null;
            }
        }
    }
}
