/*
 * Renders a symbol's label into the SVG stream. Draw asks the base CalculateDrawingBounds for the
 * text to show, its bounds relative to the parent symbol and an anchor. If the label carries its
 * own Symbol, that symbol is placed at the bounds and drawn by the canvas instead of any text.
 * Otherwise one line is written: an optional note rectangle with an optional link prefix, then a
 * `<text>` element holding one `<tspan>` per text line. The text gets a fixation CSS class and an
 * inline style from CreateMarkupFontStyle, and is optionally rotated. All coordinates are
 * multiplied by the canvas Scaling and snapped with ToPixel.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    public class SvgLabel : LabelBase, IFixed
    {
        #region private constants
        /// <summary>
        /// Slots: {0} CSS class, {1}/{2} x and baseline y, {3} text-anchor value, {4} inline font
        /// style, {5} the inner `&lt;tspan&gt;` markup.
        /// </summary>
        private const String SvgLabelFormatString = "<text class=\"{0}\" x=\"{1}\" y=\"{2}\" text-anchor=\"{3}\" style=\"{4}\">{5}</text>";
        /// <summary>
        /// The same as the plain template plus rotate({6},{7},{8}): the angle and the pivot point.
        /// Draw passes the text's own x and baseline y as the pivot, so the text turns about its
        /// anchor point.
        /// </summary>
        private const String SvgLabelWithRotationFormatString = "<text class=\"{0}\" x=\"{1}\" y=\"{2}\" text-anchor=\"{3}\" transform=\"rotate({6},{7},{8})\" style=\"{4}\">{5}</text>";
        /// <summary>
        /// The background rectangle of a note has square corners (rx and ry are 0). {4} is the
        /// stroke and fill style.
        /// </summary>
        private const String SvgNoteFormatString = "<rect x=\"{0}\" y=\"{1}\" rx=\"0.0\" ry=\"0.0\" width=\"{2}\" height=\"{3}\" style=\"{4}\" />";
        #endregion

        #region private fields
        private SvgCanvas _svgCanvas;
        #endregion

        #region constructors and destructor
        public SvgLabel(SvgCanvas canvas)
          : base(canvas)
        {
            _svgCanvas = canvas;
        }
        #endregion

        #region private properties
        #endregion
        /// <summary>
        /// Read by GetFixationCssClass to choose the class on the `&lt;text&gt;` element and on
        /// every `&lt;tspan&gt;`.
        /// </summary>
        public Fixation Fixation { get; set; }

        #region private methods

        // Replaces the xml code characters with their corresponding representation
        private static String EscapeXmlText(String text)
        {
            return GraphicUtility.EscapeXmlText(text);
        }
        #endregion

        #region public methods

        // Draws the label
        public override void Draw(SymbolBase parentSymbol, RectangleF sourceSymbolBounds, RectangleF targetSymbolBounds, Graphics g, RectangleF portBounds, ref Single renderedPortHeight, RectangleF clipBounds)
        {
            var position = parentSymbol.Position;
            var size = parentSymbol.Size;
            // Only line symbols hand their point list to CalculateDrawingBounds; every other
            // parent passes null.
            var points = (parentSymbol is LinesSymbolBase) ? parentSymbol.Points : null;
            var scaling = _svgCanvas.Scaling;

            var writer = _svgCanvas.SvgStreamWriter;

            // A label with no text and no embedded symbol produces no output.
            if (!String.IsNullOrEmpty(PlainText) || Symbol != null)
            {
                // Text in a transparent font would be invisible, so nothing is written unless an
                // embedded symbol has to be drawn.
                if (Font.Color == Color.Transparent && Symbol == null)
                    return;

                // The GDI font is disposed when drawing ends. It serves text measurement in
                // CalculateDrawingBounds, the baseline offset and the point size in the style.
                using (var font = Font.ToFont())
                {
                    var plainText = string.Empty;
                    RectangleF labelBounds;
                    PointF normalizedPointF;
                    AnchorDirections anchorDirection;

                    // labelBounds comes back relative to the parent's Position. Both branches
                    // below offset it by that position before using it.
                    CalculateDrawingBounds(position, size, points, sourceSymbolBounds, targetSymbolBounds, g,
                                           font, portBounds, ref renderedPortHeight,
                                           out plainText, out labelBounds,
                                           out normalizedPointF, out anchorDirection);
                    if (Symbol != null)
                    {
                        Symbol.ParentSymbol = parentSymbol;
                        // Converts the parent-relative bounds to canvas coordinates, so the
                        // embedded symbol's top-left lands on the label's top-left.
                        labelBounds.Offset(position);

                        Symbol.Position = new PointF(labelBounds.X, labelBounds.Y);

                        if (Symbol != null)
                        {
                            // The canvas draws the embedded symbol together with its own labels.
                            // Returning here keeps the label text from being emitted as well.
                            _svgCanvas.DrawSymbolWithLabels(Symbol, g, clipBounds);
                            return;
                        }
                    }
                    var fontStyleInfo = CreateMarkupFontStyle(scaling, font);
                    var labelPrefix = string.Empty;

                    // Moves the bounds into canvas coordinates before any note or text position is
                    // computed from them.
                    labelBounds.Offset(position.X, position.Y);

                    // && binds tighter than ||, so a note appears when either the pen or the brush
                    // has a non-empty color that is not transparent.
                    if (!NotePen.IsEmpty && !NotePen.Color.IsEmpty && NotePen.Color != Color.Transparent ||
                        !NoteBrush.IsEmpty && !NoteBrush.Color.IsEmpty && NoteBrush.Color != Color.Transparent)
                    {
                        // The position of a note should always be the center point for alignment staff and left or right for the other alignments.
                        // However, when creating the note the label bounds are 20 pixels greater on all sides
                        var noteGap = new Size(30, 20);
                        // The starting offset (-15, -10) centres the rectangle, which is 30 wider
                        // and 20 taller than the text. For bounds (100, 50, 80, 14) the rectangle
                        // is (85, 40, 110, 34) before scaling.
                        var noteOffset = new Point(-noteGap.Width / 2, -noteGap.Height / 2);

                        // Take care of the alignment
                        if (Alignment == AttributeDisplayAlignment.Left)
                        {
                            // Left alignment doubles the X offset to -30. With the same example
                            // the rectangle runs from 70 to 180, so all 30 units of extra width
                            // sit left of the text.
                            noteOffset.X += noteOffset.X;
                        }
                        else if (Alignment == AttributeDisplayAlignment.Right)
                        {
                            // Right alignment sets the Y offset to 0 and leaves X at -15. The
                            // rectangle's top then meets the label's top, and the extra 20 units
                            // of height fall below the text.
                            noteOffset.Y -= noteOffset.Y;
                        }
                        // The note's position is snapped as a coordinate and its size as a length.
                        // GetSvgStrokeFillStyle also returns an optional link opening, which goes
                        // in front of the rectangle.
                        labelPrefix = String.Format(
                            CultureInfo.InvariantCulture,
                            SvgNoteFormatString,
                            GraphicUtility.ToPixel((labelBounds.X + noteOffset.X) * scaling, GraphicUtility.RoundingType.Multiple),
                            GraphicUtility.ToPixel((labelBounds.Y + noteOffset.Y) * scaling, GraphicUtility.RoundingType.Multiple),
                            GraphicUtility.ToPixel((labelBounds.Width + noteGap.Width) * scaling, GraphicUtility.RoundingType.Fractional),
                            GraphicUtility.ToPixel((labelBounds.Height + noteGap.Height) * scaling, GraphicUtility.RoundingType.Fractional),
                            SvgCanvas.GetSvgStrokeFillStyle(NotePen, NoteBrush, out String markupLinkBegin));

                        if (markupLinkBegin != null)
                            labelPrefix = markupLinkBegin + labelPrefix;
                    }

                    string anchorPosition;
                    // Moves x to the point that the SVG text-anchor refers to: the left edge for
                    // "start", the right edge for "end" and the centre for "middle". Any alignment
                    // other than Left or Right counts as centred.
                    switch (Alignment)
                    {
                        case AttributeDisplayAlignment.Left:
                            labelBounds.Offset(0, 0);
                            anchorPosition = "start";
                            break;
                        case AttributeDisplayAlignment.Right:
                            labelBounds.Offset(labelBounds.Width, 0);
                            anchorPosition = "end";
                            break;
                        default:
                            labelBounds.Offset(labelBounds.Width / 2, 0);
                            anchorPosition = "middle";
                            break;
                    }
                    // Text is escaped before the break token is inserted, so the token itself
                    // stays as markup. "\r\n" is replaced before "\r" and "\n", so a CRLF pair
                    // becomes one break and not two.
                    var encodedPlainText = EscapeXmlText(plainText).Replace("\r\n", "<br />").Replace("\r", "<br />").Replace("\n", "<br />");
                    var fixationClass = GraphicUtility.GetFixationCssClass(this);
                    // The break token serves only as a split marker here; no `<br />` reaches the
                    // output. Empty text still yields one empty line.
                    var lines = encodedPlainText.Split(new[] { "<br />" }, StringSplitOptions.None);
                    // The label height is shared evenly. A height of 42 with three lines gives a
                    // step of 14 before scaling.
                    var lineHeight = labelBounds.Height / lines.Length;
                    var newEncodedPlainText = "";
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Every tspan resets x to the anchor x. The first line keeps dy 0, so it
                        // sits on the text's baseline, and each later line moves down by one
                        // scaled line height relative to the one before.
                        newEncodedPlainText += $"<tspan class=\"{fixationClass}\" x=\"{GraphicUtility.ToPixel(labelBounds.X * scaling, GraphicUtility.RoundingType.Multiple).ToString(CultureInfo.InvariantCulture)}\" dy=\"{GraphicUtility.ToPixel(i == 0 ? 0 : lineHeight * scaling, GraphicUtility.RoundingType.Fractional).ToString(CultureInfo.InvariantCulture)}\">{lines[i]}</tspan>";
                    }
                    encodedPlainText = newEncodedPlainText;
                    // Only a positive Rotation adds a transform; zero or a negative angle uses the
                    // plain template.
                    if (Rotation > 0)
                    {
                        // The baseline offset is added to the snapped top, because SVG places text
                        // by its baseline. The pivot gets the same x and y values as the text, so
                        // the rotation keeps the first baseline point fixed.
                        labelPrefix += String.Format(CultureInfo.InvariantCulture,
                            SvgLabelWithRotationFormatString,
                            fixationClass,
                            GraphicUtility.ToPixel(labelBounds.X * scaling, GraphicUtility.RoundingType.Multiple),
                            GraphicUtility.ToPixel(labelBounds.Y * scaling, GraphicUtility.RoundingType.Multiple) +
                                                     CanvasBase.GetPixelBaselineOffset(g, font) * scaling,
                            anchorPosition,
                            fontStyleInfo,
                            encodedPlainText,
                            Rotation,
                            GraphicUtility.ToPixel(labelBounds.X * scaling, GraphicUtility.RoundingType.Multiple),
                            GraphicUtility.ToPixel(labelBounds.Y * scaling, GraphicUtility.RoundingType.Multiple) +
                                                     CanvasBase.GetPixelBaselineOffset(g, font) * scaling);
                    }
                    else
                    {
                        labelPrefix += String.Format(CultureInfo.InvariantCulture,
                            SvgLabelFormatString,
                            fixationClass,
                            GraphicUtility.ToPixel(labelBounds.X * scaling, GraphicUtility.RoundingType.Multiple),
                            GraphicUtility.ToPixel(labelBounds.Y * scaling, GraphicUtility.RoundingType.Multiple) + CanvasBase.GetPixelBaselineOffset(g, font) * scaling,
                            anchorPosition,
                            fontStyleInfo,
                            encodedPlainText
                            );
                    }
                    // The optional link opening, note rectangle and text element are all written
                    // as a single line.
                    writer.WriteLine(labelPrefix);
                }
            }
        }

        // Creates a unique CSS class for a label font
        private string CreateMarkupFontStyle(Single scaling, Font font)
        {
            var markupFontStyle = String.Empty;

            if (!Font.Color.IsEmpty)
                markupFontStyle += "fill:" + GraphicUtility.ToHtml(Font.Color) + ";";

            markupFontStyle += "font-family:" + Font.LogFont.FaceName + ";";
            // The weight is written as its numeric value, for example 700 for bold.
            markupFontStyle += "font-weight:" + Font.LogFont.Weight + ";";
            markupFontStyle += "font-style:" + ((Font.LogFont.Italic != 0) ? "italic;" : "normal;");

            markupFontStyle += "font-size:" + ((font.SizeInPoints * scaling) * ArisConformingFontSizeCorrectionFactor).ToString(CultureInfo.InvariantCulture) + "pt;";

            // Only one decoration is written: strike-out wins over underline, and neither gives
            // "none".
            if (Font.LogFont.StrikeOut != 0)
                markupFontStyle += "text-decoration:line-through;";
            else if (Font.LogFont.Underline != 0)
                markupFontStyle += "text-decoration:underline;";
            else
                markupFontStyle += "text-decoration:none;";

            return markupFontStyle;
        }
        #endregion
    }
}
