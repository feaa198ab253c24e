/*
 * Reads a rectangle definition in SVG-like markup into three formula points and the shape's brush,
 * gradient and pen settings. The constructor passes the definition to ParseDefinition. An empty
 * definition only installs fixed formula strings and reads no style. Otherwise the position, the
 * rx/ry pair and the size come from the attributes. The style attribute is then split on
 * semicolons into one text value per key, and these texts are converted at the end with helpers
 * inherited from the base classes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Canvas.Utilities;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// Represents the behaviour of each rectangle shape.
    /// </summary>
    internal abstract class RectangleShapeElementBase : PolylineShapeElementBase
    {
        #region Constructors

        /// <summary>
        /// Constructor receiving maximum count of infos.
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="geometryDefinition"></param>
        /// <param name="positionX"></param>
        /// <param name="positionY"></param>
        /// <param name="tailX"></param>
        /// <param name="tailY"></param>
        public RectangleShapeElementBase(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
            : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
        {
            // Being virtual, ParseDefinition dispatches to the most derived override, which runs
            // before that subclass's constructor body.
            this.ParseDefinition(geometryDefinition);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Parses the shape element.
        /// </summary>
        internal override void ParseDefinition(string geometryDefinion)
        {
            // HTML-definition
            // <rect y="0" x="10" width="100" height="100" style="fill:#FF0000;fill-opacity:1; fill-type:gradient; fill-cx:50; fill-cy:50; fill-method:center; fill-angle: 45; stroke:#000000; stroke-opacity:1; stroke-width:0.50; stroke-dasharray:<Gestrichelung> stroke-linecap:round/square; stroke-linejoin:bevel/round" />

            if (geometryDefinion == "")
            {
                // For an empty definition the three slots keep the same meaning as below, with
                // position and size given as formula strings and the middle pair fixed at zero;
                // brush, pen, cap and join fields are not touched.
                this.FormulaPoints = new FormulaPoint[3];
                this.FormulaPoints[0] = new FormulaPoint("?X", "?Y");
                this.FormulaPoints[1] = new FormulaPoint("0.0", "0.0");
                this.FormulaPoints[2] = new FormulaPoint("?W", "?H");
            }
            else
            {
                string strStyle = null;
                string strTmp = "";
                string strHtmlBrushColor = "";
                string strHtmlBrushOpacity = "";
                string strFillType = "";
                string strFillMethod = "";
                string strFillAngle = "";
                string strHtmlBrushColor2 = "";
                string strHtmlBrushOpacity2 = "";
                string strFillCx = "";
                string strFillCy = "";
                string strHtmlPenColor = "";
                string strHtmlPenOpacity = "";
                string strHtmlPenWidth = "";
                string strDashArray = "";
                string strLineCap = "";
                string strLineJoin = "";
                this.FormulaPoints = new FormulaPoint[3];
                // Substring uses the first occurrence of the key, so for the sample above "x" and
                // "y" land on x="10" and y="0", giving ("10", "0"); a missing attribute yields "".
                this.FormulaPoints[0] = FormulaPoint.CreateFromRaw(Substring(geometryDefinion, "x", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO), Substring(geometryDefinion, "y", CHR_QUOTATION,
                    CHR_QUOTATION, CHR_ZERO));
                // Slot 1 holds rx/ry; in the sample both are absent, so both texts are "".
                this.FormulaPoints[1] = FormulaPoint.CreateFromRaw(Substring(geometryDefinion, "rx", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO), Substring(geometryDefinion, "ry", CHR_QUOTATION,
                    CHR_QUOTATION, CHR_ZERO));
                // Slot 2 holds the size, ("100", "100") for the sample.
                this.FormulaPoints[2] = FormulaPoint.CreateFromRaw(Substring(geometryDefinion, "width", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO), Substring(geometryDefinion, "height",
                    CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO));
                strStyle = Substring(geometryDefinion, "style", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO);
                // An empty style, or one that is only a semicolon, leaves every collected value
                // empty.
                if ((strStyle == null) || (strStyle == CHR_SEMICOLON.ToString()))
                {
                    strStyle = "";
                }
                foreach (string strTmp2 in strStyle.Split(CHR_SEMICOLON))
                {
                    // Each trimmed entry is compared against every prefix; the value after the
                    // prefix loses all '$' signs and surrounding spaces, so "fill-angle: 45"
                    // yields "45".
                    strTmp = strTmp2.Trim();

                    // "fill:" matches only the plain fill color, because the colon must follow
                    // "fill" directly.
                    if (strTmp.StartsWith("fill:"))
                    {
                        strHtmlBrushColor = strTmp.Substring(5).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-opacity:"))
                    {
                        strHtmlBrushOpacity = strTmp.Substring(13).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-type:"))
                    {
                        strFillType = strTmp.Substring(10).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-method:"))
                    {
                        strFillMethod = strTmp.Substring(12).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-angle:"))
                    {
                        strFillAngle = strTmp.Substring(11).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-cx:"))
                    {
                        strFillCx = strTmp.Substring(8).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-cy:"))
                    {
                        strFillCy = strTmp.Substring(8).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-color2:"))
                    {
                        strHtmlBrushColor2 = strTmp.Substring(12).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("fill-opacity2:"))
                    {
                        strHtmlBrushOpacity2 = strTmp.Substring(14).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("stroke:"))
                    {
                        strHtmlPenColor = strTmp.Substring(7).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("stroke-opacity:"))
                    {
                        strHtmlPenOpacity = strTmp.Substring(15).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("stroke-width:"))
                    {
                        strHtmlPenWidth = strTmp.Substring(13).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("stroke-dasharray:"))
                    {
                        strDashArray = strTmp.Substring(17).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("stroke-linecap:"))
                    {
                        strLineCap = strTmp.Substring(15).Replace("$", "").Trim();
                    }
                    if (strTmp.StartsWith("stroke-linejoin:"))
                    {
                        strLineJoin = strTmp.Substring(16).Replace("$", "").Trim();
                    }
                }
                this.ParseBrushColor(strHtmlBrushColor, out _predefinedBrushColorIndex, out _explicitPredefinedBrushColor);
                // Brush opacity falls back to 1 when fill-opacity is absent.
                _predefinedBrushOpacity = 1.0f;
                if (strHtmlBrushOpacity != "")
                {
                    // Parsed with the invariant culture, so the markup uses '.' as the decimal
                    // separator.
                    _predefinedBrushOpacity = Single.Parse(strHtmlBrushOpacity, CultureInfo.InvariantCulture);
                }
                // An absent fill-type keeps the current _fillType, which then decides whether
                // gradient data is read.
                if (strFillType != "")
                {
                    this.ParseFillType(strFillType, out _fillType);
                }
                if (_fillType != FillType.SOLID)
                {
                    this.ParseFillMethod(strFillMethod, out _fillMethod);
                    this.ParseFillAngel(strFillAngle, out _fillAngle);
                    this.ParseBrushColor(strHtmlBrushColor2, out _predefinedBrushColorIndex2, out _explicitPredefinedBrushColor2);
                    // Here the second opacity is reset and read only for non-solid fills, so a
                    // solid fill keeps whatever value it had.
                    _predefinedBrushOpacity2 = 1.0f;
                    if (strHtmlBrushOpacity2 != "")
                    {
                        _predefinedBrushOpacity2 = Single.Parse(strHtmlBrushOpacity2, CultureInfo.InvariantCulture);
                    }
                    // Both fill-cx and fill-cy are required; with only one, the previous center
                    // point stays.
                    if (strFillCx != "" && strFillCy != "")
                    {
                        this._fillCenterPoint = FormulaPoint.CreateFromRaw(strFillCx, strFillCy);
                    }
                }
                // An empty stroke leaves an explicit Color.Empty pen color, "none" gives the same,
                // and "#" values and the ?LC1 to ?LC3 indexes are handled inside ParsePenColor.
                this.ParsePenColor(strHtmlPenColor);
                this.PenOpacity = 1.0f;
                if (strHtmlPenOpacity != "")
                {
                    this.PenOpacity = Single.Parse(strHtmlPenOpacity, CultureInfo.InvariantCulture);
                }
                // "0.50px" becomes 0.5; the ?LW1 to ?LW3 indexes set width 0 with a width index,
                // and unparseable text falls back to 0.
                this.ParsePenWidth(strHtmlPenWidth);
                if (strDashArray != "")
                {
                    // Space- or comma-separated values such as "4 2" give {4, 2}, and the pen then
                    // uses a custom dash pattern.
                    this.DashArray = ToSingles(strDashArray);
                    if (this.DashArray != null)
                    {
                        this.DashStyle = DashStyle.Custom;
                    }
                }
                // Only case-insensitive "round" or "square" prefixes set the caps, always both
                // ends alike; other values leave them as they were.
                if (strLineCap.ToLower().StartsWith("round"))
                {
                    this.StartLineCap = LineCap.Round;
                    this.EndLineCap = LineCap.Round;
                }
                else if (strLineCap.ToLower().StartsWith("square"))
                {
                    this.StartLineCap = LineCap.Square;
                    this.EndLineCap = LineCap.Square;
                }
                // Only "bevel" and "round" change _numLineJoin; any other value keeps the current
                // join.
                if (strLineJoin.ToLower().StartsWith("bevel"))
                {
                    this._numLineJoin = LineJoin.Bevel;
                }
                else if (strLineJoin.ToLower().StartsWith("round"))
                {
                    this._numLineJoin = LineJoin.Round;
                }
            }
        }

        #endregion
    }
}
