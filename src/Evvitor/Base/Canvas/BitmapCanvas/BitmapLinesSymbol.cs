/*
 * Draws a polyline symbol onto the owning BitmapCanvas's current Graphics and then its optional
 * arrowheads. Active symbols use their first pen and inactive ones use the shared inactive pen. A
 * non-zero rounding replaces the corners with a curved path; otherwise the points are drawn as
 * plain connected lines. Arrowheads are drawn last, each pointing along the first segment at its
 * end that has a real length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.BitmapCanvas
{
    [DebuggerDisplay( "Lines, Position = {Position}, Size = {Size}" )]
    public class BitmapLinesSymbol : LinesSymbolBase
    {
        private readonly BitmapCanvas _bitmapCanvas;

        /// <exception cref="ArgumentNullException"/>
        internal BitmapLinesSymbol( BitmapCanvas canvas, PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, String cxnShapeId )
            : base( canvas, points, pen, startArrow, endArrow, cxnShapeId )
        {
            _bitmapCanvas = canvas;
        }

        public override void DrawSymbol()
        {
            Graphics g = _bitmapCanvas.RenderingGraphics;
            // The pen is chosen by active state and disposed after the line is drawn; the
            // arrowheads use their own settings.
            using ( Pen pen = ( this.IsActive ? this.FirstPen : CanvasBase.InActivePen ).ToPen() )
            {
                // Rounding in either direction switches to the curved path.
                if ( this.Rounding.Width > 0 || this.Rounding.Height > 0 )
                {
                    GraphicsPath path = new GraphicsPath();
                    List<PointF> curvedPath = CalculateCurvedPath( this.Points, this.Rounding );
                    if ( curvedPath.Count > 0 )
                    {
                        PointF previousPoint = curvedPath[0];

                        foreach ( PointF currentPoint in curvedPath )
                        {
                            // Repeated consecutive points are skipped, so no zero-length segments
                            // are added to the path.
                            if ( currentPoint != previousPoint )
                            {
                                path.AddLine( previousPoint, currentPoint );
                            }

                            previousPoint = currentPoint;
                        }
                    }

                    g.DrawPath( pen, path );
                    path.Dispose();
                }
                else
                {
                    g.DrawLines( pen, this.Points );
                }
            }

            // Arrowheads are drawn after the line so they sit on top of it.
            this.DrawArrows( g );
        }

        #region Arrow head calculations

        /// <summary>
        /// Builds a cap from the arrowhead's type, colours and pen width and draws it at
        /// headPosition, pointing away from previousPoint. The width is converted by ToLoMetric
        /// rounding down before the cap is created.
        /// </summary>
        internal static void DrawArrowHead( Graphics g, ArrowheadInfo arrowhead, PointF headPosition, PointF previousPoint, Boolean isStart )
        {
            try
            {
                var cap = ArrowheadFactory.CreateSymbolCap(
                    arrowhead.Type, arrowhead.Pen.Color,
                    GraphicUtility.ToLoMetric( arrowhead.Pen.Width, GraphicUtility.RoundingType.Floor ), // The  _headPen should be converted with GraphicsUnit.Pixel otherwise
                                                                                                         // the ArrowHead is developed too small; anyway we draw with World PageUnit in Points  (pixel / 96 inch)
                    arrowhead.Brush.Color, isStart );

                cap.Draw( g, headPosition, previousPoint, headPosition );
            }

            catch ( Exception ex )
            {
                // Any failure is rethrown as ArgumentException carrying both endpoints, with the
                // original exception kept as the inner exception.
                throw new ArgumentException( String.Format( "Failed to draw arrow head from {0}, {1} to {2}, {3}. {4}", previousPoint.X, previousPoint.Y, headPosition.X, headPosition.Y, ex.Message ), ex );
            }
        }

        /// <summary>
        /// Each arrow needs a direction, so the search walks inward from its end until it finds a
        /// point that differs from the endpoint. If all points are equal, that arrow is not drawn.
        /// </summary>
        private void DrawArrows( Graphics g )
        {
            if ( this.StartArrow.HasValue )
            {
                // Example: with points (0,0), (0,0), (10,0), the start arrow sits at (0,0) and
                // takes its direction from (10,0).
                PointF p1 = this.Points[0];
                for ( Int32 i = 1; i < this.Points.Length; i++ )
                {
                    PointF p2 = this.Points[i];
                    if ( p2 != p1 )
                    {
                        DrawArrowHead( g, this.StartArrow.Value, p1, p2, true );
                        break;
                    }
                }
            }

            if ( this.EndArrow.HasValue )
            {
                // The end arrow searches backward from the second-to-last point, in the same way
                // as the start arrow.
                PointF p1 = this.Points[this.Points.Length - 1];
                for ( Int32 i = this.Points.Length - 2; i >= 0; i-- )
                {
                    PointF p2 = this.Points[i];
                    if ( p2 != p1 )
                    {
                        DrawArrowHead( g, this.EndArrow.Value, p1, p2, false );
                        break;
                    }
                }
            }
        }

        #endregion        
    }
}
