/*
 * Writes a rectangle symbol as an SVG `<rect>`, optionally preceded by a shadow rectangle that is
 * shifted 10 units right and down. Both elements carry the same class attribute, built from the
 * fixation and plane-type CSS classes. Position is snapped as a coordinate, while size and corner
 * radii are snapped as lengths. Active symbols use their own pen and brush, inactive ones the
 * canvas defaults, and the whole output is written as one line.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    [DebuggerDisplay("Rectangle, Position = {Position}, Size = {Size}, CurvatureSize = {_curvatureSize}")]
    public class SvgRectangleSymbol : RectangleSymbolBase, IFixed, IPlane
    {
        #region private constants
        /// <summary>
        /// Slots: {0} class list, {1}/{2} x and y, {3}/{4} corner radii, {5}/{6} width and height,
        /// {7} stroke and fill style.
        /// </summary>
        private const String SvgRectangle = "<rect class=\"{0}\" x=\"{1}\" y=\"{2}\" rx=\"{3}\" ry=\"{4}\" width=\"{5}\" height=\"{6}\" style=\"{7}\" />";
        #endregion

        #region private fields
        private readonly SvgCanvas _svgCanvas;
        #endregion
        #region constructors and destructor
        internal SvgRectangleSymbol(SvgCanvas canvas, PointF position,
                                  SizeF size, SizeF curvatureSize,
                                  PenInfo pen, BrushInfo brush)
          : base(canvas, position, size, curvatureSize, pen, brush)
        {
            _svgCanvas = canvas;
        }
        #endregion

        #region private properties
        #endregion
        /// <summary>
        /// Read by GetFixationCssClass for the class attribute.
        /// </summary>
        public Fixation Fixation { get; set; }
        /// <summary>
        /// Read by GetPlaneTypeCssClass. That class joins the fixation class, separated by a space.
        /// </summary>
        public PlaneTypes PlaneType { get; set; }
        #region public methods

        // Draws the rectangle
        public override void DrawSymbol()
        {
            var writer = _svgCanvas.SvgStreamWriter;
            var scaling = _svgCanvas.Scaling;
            // <rect x="1" y="1" rx="15" ry="15" width="298" height="298" style="stroke:black;stroke-width:2" />
            
            var width = String.Empty;

            var fixationClass = GraphicUtility.GetFixationCssClass(this);
            var planeTypeClass = GraphicUtility.GetPlaneTypeCssClass(this);

            // The shadow has the same size and corner radii as the rectangle, moved 10 units right
            // and down before scaling. It is written first so the rectangle covers it.
            if (this.HasShadow)
            {
                width = String.Format(CultureInfo.InvariantCulture, SvgRectangle,
                                      fixationClass + " " + planeTypeClass,
                                      GraphicUtility.ToPixel((Position.X + 10F) * scaling, GraphicUtility.RoundingType.Multiple),
                                      GraphicUtility.ToPixel((Position.Y + 10F) * scaling, GraphicUtility.RoundingType.Multiple),
                                      GraphicUtility.ToPixel(CurvatureSize.Width * Size.Width * scaling / 2F, GraphicUtility.RoundingType.Fractional),
                                      GraphicUtility.ToPixel(CurvatureSize.Height * Size.Height * scaling / 2F, GraphicUtility.RoundingType.Fractional),
                                      GraphicUtility.ToPixel(Size.Width * scaling, GraphicUtility.RoundingType.Fractional),
                                      GraphicUtility.ToPixel(Size.Height * scaling, GraphicUtility.RoundingType.Fractional),
                                      SvgCanvas.GetSvgShadowStrokeFillStyle(CanvasBase.ShadowBrush));
            }

            // Inactive symbols use the canvas's InActivePen and InActiveBrush.
            var style = SvgCanvas.GetSvgStrokeFillStyle(IsActive ? FirstPen : CanvasBase.InActivePen,
                                                        IsActive ? FirstBrush : CanvasBase.InActiveBrush, out String markupLinkBegin);

            // Each corner radius is CurvatureSize times the side length, times scaling, halved. A
            // curvature width of 0.2 on a width of 100 at scaling 1 gives rx 10.
            width += String.Format(CultureInfo.InvariantCulture, SvgRectangle,
                                  fixationClass + " " + planeTypeClass,
                                  GraphicUtility.ToPixel(Position.X * scaling, GraphicUtility.RoundingType.Multiple),
                                  GraphicUtility.ToPixel(Position.Y * scaling, GraphicUtility.RoundingType.Multiple),
                                  GraphicUtility.ToPixel(CurvatureSize.Width * Size.Width * scaling / 2F, GraphicUtility.RoundingType.Fractional),
                                  GraphicUtility.ToPixel(CurvatureSize.Height * Size.Height * scaling / 2F, GraphicUtility.RoundingType.Fractional),
                                  GraphicUtility.ToPixel(Size.Width * scaling, GraphicUtility.RoundingType.Fractional),
                                  GraphicUtility.ToPixel(Size.Height * scaling, GraphicUtility.RoundingType.Fractional),
                                  style);

            // The link opening precedes the shadow as well as the rectangle.
            if (markupLinkBegin != null)
                width = markupLinkBegin + width;
            writer.WriteLine(width);
        }
        #endregion
    }
}
