/*
 * Turns an ellipse definition written in SVG-like markup into the shape's geometry and drawing
 * style. The constructor hands the definition to ParseDefinition. It stores two formula points,
 * one from cx/cy and one from rx/ry. It then splits the style attribute into semicolon-separated
 * entries, keeps each recognised key's value as text, and finally converts those texts into brush,
 * gradient, pen, dash, cap and join settings, mostly through helpers inherited from the base
 * classes.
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
    /// Handles an ellipse shape.
    /// </summary>
    internal abstract class EllipseShapeElementBase : PolylineShapeElementBase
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
        public EllipseShapeElementBase(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
            : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
        {
           // Because ParseDefinition is virtual, the override of the most derived class runs here,
           // before that class's own constructor body.
           this.ParseDefinition(geometryDefinition);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Parses the raw definition.
        /// </summary>
        internal override void ParseDefinition(string geometryDefinition)
        {
            // HTML-definition
            //<ellipse cy="0" cx="-70" ry="15" rx="20" style="fill:#A0A0A0;fill-opacity:1; stroke:#000000; stroke-opacity:1; stroke-width:4.00" />
            //<ellipse cy="0" cx="0" ry="10" rx="10" style="fill:#A0A0A0;fill-opacity:1; stroke:#000000; stroke-opacity:1; stroke-width:8.00"  />
            string strStyle = null;
            string strTmp;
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
            this.FormulaPoints = new FormulaPoint[2];
            // Substring takes the first occurrence of the key and returns the text between the
            // next two quotes, or "" if the key is missing; the sample above gives ("-70", "0")
            // for cx/cy and ("20", "15") for rx/ry.
            this.FormulaPoints[0] = FormulaPoint.CreateFromRaw(Substring(geometryDefinition, "cx", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO), Substring(geometryDefinition, "cy", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO));
            this.FormulaPoints[1] = FormulaPoint.CreateFromRaw(Substring(geometryDefinition, "rx", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO), Substring(geometryDefinition, "ry", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO));
            strStyle = Substring(geometryDefinition, "style", CHR_QUOTATION, CHR_QUOTATION, CHR_ZERO);
            // A lone semicolon counts as no style, so the loop sees one empty entry and collects
            // nothing.
            if ((strStyle == null) || (strStyle == CHR_SEMICOLON.ToString())) strStyle = "";
            foreach (string styleEntry in strStyle.Split(CHR_SEMICOLON))
            {
                // Keys match by case-sensitive prefix after trimming, and every '$' is stripped
                // from the value, so "stroke-width:$4.00" yields "4.00"; a repeated key keeps its
                // last value and unknown keys are ignored.
                strTmp = styleEntry.Trim();
                // Each Substring offset equals its prefix length, and "fill:" needs the colon
                // right after "fill", so it never catches the other fill- keys.
                if (strTmp.StartsWith("fill:")) strHtmlBrushColor = strTmp.Substring(5).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-opacity:")) strHtmlBrushOpacity = strTmp.Substring(13).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-type:")) strFillType = strTmp.Substring(10).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-method:")) strFillMethod = strTmp.Substring(12).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-angle:")) strFillAngle = strTmp.Substring(11).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-cx:")) strFillCx = strTmp.Substring(8).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-cy:")) strFillCy = strTmp.Substring(8).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-color2:")) strHtmlBrushColor2 = strTmp.Substring(12).Replace("$", "").Trim();
                if (strTmp.StartsWith("fill-opacity2:")) strHtmlBrushOpacity2 = strTmp.Substring(14).Replace("$", "").Trim();
                if (strTmp.StartsWith("stroke:")) strHtmlPenColor = strTmp.Substring(7).Replace("$", "").Trim();
                if (strTmp.StartsWith("stroke-opacity:")) strHtmlPenOpacity = strTmp.Substring(15).Replace("$", "").Trim();
                if (strTmp.StartsWith("stroke-width:")) strHtmlPenWidth = strTmp.Substring(13).Replace("$", "").Trim();
                if (strTmp.StartsWith("stroke-dasharray:")) strDashArray = strTmp.Substring(17).Replace("$", "").Trim();
                if (strTmp.StartsWith("stroke-linecap:")) strLineCap = strTmp.Substring(15).Replace("$", "").Trim();
                if (strTmp.StartsWith("stroke-linejoin:")) strLineJoin = strTmp.Substring(16).Replace("$", "").Trim();
            }
            this.ParseBrushColor(strHtmlBrushColor, out _predefinedBrushColorIndex, out _explicitPredefinedBrushColor);
            // Opacity is 1 unless fill-opacity is given; a non-numeric value makes Single.Parse
            // throw.
            _predefinedBrushOpacity = 1.0f;
            if (strHtmlBrushOpacity != "") _predefinedBrushOpacity = Single.Parse(strHtmlBrushOpacity, CultureInfo.InvariantCulture);
            // Without a fill-type entry, _fillType keeps the value it already had, and that value
            // decides whether the gradient block below runs.
            if (strFillType != "") this.ParseFillType(strFillType, out _fillType);
            if (_fillType != FillType.SOLID)
            {
                this.ParseFillMethod(strFillMethod, out _fillMethod);
                this.ParseFillAngel(strFillAngle, out _fillAngle);
                this.ParseBrushColor(strHtmlBrushColor2, out _predefinedBrushColorIndex2, out _explicitPredefinedBrushColor2);
                // The gradient center is set only when both fill-cx and fill-cy are present.
                if (strFillCx != "" && strFillCy != "") this._fillCenterPoint = FormulaPoint.CreateFromRaw(strFillCx, strFillCy);
            }
            // The second opacity is reset and read whatever the fill type.
            _predefinedBrushOpacity2 = 1.0f;
            if (strHtmlBrushOpacity2 != "") _predefinedBrushOpacity2 = Single.Parse(strHtmlBrushOpacity2, CultureInfo.InvariantCulture);
            this.ParsePenColor(strHtmlPenColor);
            this.PenOpacity = 1.0f;
            if (strHtmlPenOpacity != "") this.PenOpacity = Single.Parse(strHtmlPenOpacity, CultureInfo.InvariantCulture);
            // A trailing "px" is dropped first, so "4px" gives width 4; an empty or unparseable
            // width becomes 0.
            this.ParsePenWidth(strHtmlPenWidth);
            if (strDashArray != "")
            {
                // "?2 ?2 0.1" becomes {2, 2, 0.1}, because spaces turn into commas and '?' marks
                // are removed.
                this.DashArray = ToSingles(strDashArray.Replace("$", ""));
                if (this.DashArray != null) this.DashStyle = DashStyle.Custom;
            }
            // Matching ignores case and checks only the start of the value; other values leave
            // caps and join unchanged.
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
            if (strLineJoin.ToLower().StartsWith("bevel")) this._numLineJoin = LineJoin.Bevel;
            else if (strLineJoin.ToLower().StartsWith("round")) this._numLineJoin = LineJoin.Round;
        }

        #endregion
    }
}
