/*
 * Renders a label of a symbol or connection on the mxGraph canvas in one of two ways. When the
 * label holds a nested symbol, that symbol is placed at the computed text position and drawn
 * through the canvas with its own labels. Otherwise a text vertex is built with alignment,
 * wrapping, font size and font style, and written to the canvas stream. Labels of line symbols
 * keep absolute coordinates and parent 0, while other labels are placed relative to their parent
 * symbol. CreateMarkupFontStyle builds a separate CSS-like font string from the same font data.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using com.mxgraph;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
    public class MxGraphLabel : LabelBase
    {
        /// <summary>
        /// Multiplies the font size, and minus one it multiplies the measured text width when the
        /// text box is widened.
        /// </summary>
        private const float FONT_SIZE_FACTOR = 1.3f;
        /// <summary>
        /// Constant part of that widening, added after the factor term.
        /// </summary>
        private const float FONT_SIZE_OFFSET = 15f;
        private readonly MxGraphCanvas _mxGraphCanvas;

        public MxGraphLabel(MxGraphCanvas canvas) : base(canvas)
        {
            _mxGraphCanvas = canvas;
        }

        public override void Draw(SymbolBase parentSymbol, RectangleF sourceSymbolBounds, RectangleF targetSymbolBounds,
            Graphics g, RectangleF portBounds, ref float renderedPortHeight, RectangleF clipBounds)
        {
            var symbolPosition = parentSymbol.Position;
            var symbolSize = parentSymbol.Size;
            // Only line symbols pass their points to CalculateDrawingBounds; any other parent
            // gives null.
            var points = parentSymbol is LinesSymbolBase ? parentSymbol.Points : null;

            // Do not draw if neither symbol nor plain text are set, or if transparent-
            if (Symbol == null)
            {
                // These checks only apply to plain text labels; a label with a nested symbol goes
                // on whatever its text or font color.
                if (string.IsNullOrEmpty(PlainText))
                {
                    return;
                }

                if (Font.Color == Color.Transparent)
                {
                    return;
                }
            }

            var scaling = _mxGraphCanvas.Scaling;
            using (var font = Font.ToFont())
            {
                string text;
                RectangleF invariantTextRectangle;
                PointF textLocation;
                LabelBase.AnchorDirections anchorDirection;
                // Fills in the text, its rectangle, the text location and the anchor direction, of
                // which only the text and rectangle are used below; renderedPortHeight is passed
                // on by reference, so the caller sees any change.
                CalculateDrawingBounds(symbolPosition, symbolSize, points, sourceSymbolBounds, targetSymbolBounds, g,
                    font, portBounds, ref renderedPortHeight, out text, out invariantTextRectangle, out textLocation,
                    out anchorDirection);
                if (Symbol != null)
                {
                    Symbol.ParentSymbol = parentSymbol;
                    // The rectangle is shifted by the parent's position before its corner becomes
                    // the nested symbol's position.
                    invariantTextRectangle.Offset(symbolPosition);
                    Symbol.Position = new PointF(invariantTextRectangle.X, invariantTextRectangle.Y);
                    // The nested symbol is drawn through the canvas together with its own labels,
                    // using the same graphics and clip bounds.
                    _mxGraphCanvas.DrawSymbolWithLabels(Symbol, g, clipBounds);
                }
                else
                {
                    var styleGenerator = new MxGraphStylesGenerator("text");
                    // Plain, non-editable text with no fill or stroke; the font color is set only
                    // when one is given.
                    styleGenerator.AddOrUpdate("html", 0);
                    styleGenerator.AddOrUpdate("editable", 0);
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_FILLCOLOR, mxConstants.NONE);
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_STROKECOLOR, mxConstants.NONE);
                    if (!Font.Color.IsEmpty)
                    {
                        styleGenerator.AddOrUpdate(mxConstants.STYLE_FONTCOLOR, Font.Color);
                    }

                    // The widening comes from the measured width: a box 100 wide gains 100 × 0.3 +
                    // 15 = 45.
                    var heightCorrection = invariantTextRectangle.Width * (FONT_SIZE_FACTOR - 1) + FONT_SIZE_OFFSET;

                    // Alignment decides which edge stays put. Left keeps X and grows to the right.
                    // Right moves X left by the whole widening. Center and any other value move X
                    // left by half. With a widening of 45, these shift X by 0, 45 and 22.5.
                    switch (Alignment)
                    {
                        case AttributeDisplayAlignment.Left:
                            invariantTextRectangle = new RectangleF(invariantTextRectangle.X,
                                invariantTextRectangle.Y,
                                invariantTextRectangle.Width + heightCorrection, invariantTextRectangle.Height);
                            styleGenerator.AddOrUpdate(mxConstants.STYLE_ALIGN, mxConstants.ALIGN_LEFT);
                            break;
                        case AttributeDisplayAlignment.Right:
                            invariantTextRectangle = new RectangleF(invariantTextRectangle.X - heightCorrection,
                                invariantTextRectangle.Y,
                                invariantTextRectangle.Width + heightCorrection, invariantTextRectangle.Height);
                            styleGenerator.AddOrUpdate(mxConstants.STYLE_ALIGN, mxConstants.ALIGN_RIGHT);
                            break;
                        case AttributeDisplayAlignment.Center:
                        default:
                            invariantTextRectangle = new RectangleF(invariantTextRectangle.X - heightCorrection / 2,
                                invariantTextRectangle.Y,
                                invariantTextRectangle.Width + heightCorrection, invariantTextRectangle.Height);
                            styleGenerator.AddOrUpdate(mxConstants.STYLE_ALIGN, mxConstants.ALIGN_CENTER);
                            break;
                    }

                    // The text is top-aligned, wraps, and is clipped to the cell, with a spacing
                    // of 2 and a top spacing of -4.
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_VERTICAL_ALIGN, mxConstants.ALIGN_TOP);
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_WHITE_SPACE, "wrap");
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_OVERFLOW, "hidden");
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_SPACING, "2");
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_SPACING_TOP, "-4");

                    // The size in points is multiplied by canvas scaling, the correction factor
                    // and FONT_SIZE_FACTOR; a 10 pt font at scaling 2 with a correction factor of
                    // 1 gives 10 × 2 × 1 × 1.3 = 26.
                    var fontSize = font.SizeInPoints;
                    fontSize *= scaling;
                    fontSize *= ArisConformingFontSizeCorrectionFactor;
                    fontSize *= FONT_SIZE_FACTOR;
                    styleGenerator.AddOrUpdate(mxConstants.STYLE_FONTSIZE, fontSize);

                    // Style bits are summed as bold 1, italic 2 and underline 4, so a bold
                    // underlined font gives 5; weights above 500 count as bold, and a sum of zero
                    // writes no font style at all.
                    var fontStyle = 0; //// normal
                    if (Font.LogFont.Weight > 500)
                    {
                        fontStyle += 1; //// bold
                    }

                    if (Font.LogFont.Italic != 0)
                    {
                        fontStyle += 2; //// italic
                    }

                    if (Font.LogFont.Underline != 0)
                    {
                        fontStyle += 4; //// underline
                    }

                    if (fontStyle > 0)
                    {
                        styleGenerator.AddOrUpdate(mxConstants.STYLE_FONTSTYLE, fontStyle);
                    }

                    // After the shift by the parent's position, lines keep the box as it is and
                    // other parents get it converted relative to themselves.
                    invariantTextRectangle.Offset(symbolPosition);
                    var relativeShapeDimension = parentSymbol is LinesSymbolBase ? invariantTextRectangle :  MxGraphCanvas.ToRelative(invariantTextRectangle, parentSymbol);
                    
                    //// escaping for XML text
                    var contentEscaped = GraphicUtility.EscapeXmlText(text)
                        .Replace("\r\n", "&#xa;")
                        .Replace("\r", "&#xa;")
                        .Replace("\n", "&#xa;")
                        .Replace("\"", "&quot;");

                    var pixelBaselineOffset = CanvasBase.GetPixelBaselineOffset(g, font);
                    var height = invariantTextRectangle.Y + pixelBaselineOffset;
                    var relativeTextRectangle = new RectangleF(relativeShapeDimension.X, height, relativeShapeDimension.Width, relativeShapeDimension.Height);
                    // Labels of lines get parent 0, which matches their absolute coordinates; all
                    // others go under the parent symbol's recursive id.
                    var parentId = !(parentSymbol is LinesSymbolBase) ? parentSymbol.IdRecursive : 0;
                    var labelValueSource = MxGraphCanvas.GetDisplayValueSource(this);
                    var size = MxGraphCanvas.GetSize(this);
                    // The escaped text becomes the cell content, where CRLF is replaced before
                    // lone CR and LF so that each line break yields one entity rather than two;
                    // GetSize supplies the maximum size.
                    var cell = _mxGraphCanvas.MxCell(labelValueSource, _mxGraphCanvas.NextId, relativeShapeDimension, true,parentId, styleGenerator.ToStyle(), contentEscaped, maxSize: size); 
                    _mxGraphCanvas.MxGraphStreamWriter.WriteLine(cell);
                }
            }
        }

        /// <summary>
        /// Builds a semicolon-separated string: color only when set, then family, numeric weight,
        /// italic or normal, and the scaled font size in invariant culture so the decimal separator
        /// is a point. It ends with one text decoration, where strike-out wins over underline.
        /// </summary>
        private string CreateMarkupFontStyle(float scaling, Font font)
        {
            var markupFontStyle = string.Empty;
            if (!Font.Color.IsEmpty)
            {
                markupFontStyle += "fillColor=" + Font.Color.ToHtml() + ";";
            }

            markupFontStyle += "font-family:" + Font.LogFont.FaceName + ";";
            markupFontStyle += "font-weight:" + Font.LogFont.Weight + ";";
            markupFontStyle += "font-style:" + (Font.LogFont.Italic != 0 ? "italic;" : "normal;");
            markupFontStyle += "font-size:" + ((font.SizeInPoints * scaling) * ArisConformingFontSizeCorrectionFactor).ToString(NumberFormatInfo.InvariantInfo) + "pt;";
            if (Font.LogFont.StrikeOut != 0)
            {
                markupFontStyle += "text-decoration:line-through;";
            }
            else if (Font.LogFont.Underline != 0)
            {
                markupFontStyle += "text-decoration:underline;";
            }
            else
            {
                markupFontStyle += "text-decoration:none;";
            }

            return markupFontStyle;
        }
    }
}
