using System.Linq;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Resources;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// Holds basic information for shape elements.
    /// </summary>
    [Serializable]
    internal abstract class ShapeElementBase
    {
        #region Static fields

        /// <summary> Defines the quotation character. </summary>
        protected const char CHR_QUOTATION = '\"';

        /// <summary> Defines the semicolon character. </summary>
        protected const char CHR_SEMICOLON = ';';

        /// <summary> Defines the '\0' character. </summary>
        protected const char CHR_ZERO = '\0';

        /// <summary> Falling back font-family. </summary>
        protected const string FALLBACK_FONTFAMILY = "Arial";

        /// <summary> Falling back missing brush color. </summary>
        internal static readonly Color FALLBACK_COLOR = System.Drawing.Color.Empty;

        /// <summary> Falling back missing line width. </summary>
        protected const float FALLBACK_WIDTH = 0f;

        #endregion

        #region Private fields

        /// <summary> Holds the canvas. </summary>
        private CanvasBase _canvas = null;

        /// <summary> Holds the formula point collection. </summary>
        private FormulaPoint[] _formulaPoints = null;

        /// <summary> Holds the GFX-definition for the shape symbol. </summary>
        private string _geometryDefinition = "";

        /// <summary> Holds the position y. </summary>
        private float _originY = 0.0f;

        /// <summary> Holds the pen width. </summary>
        private float _penWidth = 0.0f;

        /// <summary> Holds the tail y. </summary>
        private float _tailY = 0.0f;

        #endregion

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
        internal ShapeElementBase(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
        {
            // Defaults: an explicit pen colour of Color.Empty and a settled width of 0. Pen colour
            // and width parsing overwrite these.
            this._canvas = canvas;
            this._geometryDefinition = geometryDefinition;
            this.OriginX = positionX;
            this._originY = positionY;
            this.TailX = tailX;
            this._tailY = tailY;
            // Formula points stay null until a derived ParseDefinition fills them. Until then,
            // Points returns null.
            this._formulaPoints = null;
            this.PenColorIndex = StandardColorIndex.EXPLICIT;
            this.PenColor = FallbackColor;
            this.PenWidthIndex = StandardWidthIndex.SETTELED;
            this._penWidth = FALLBACK_WIDTH;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the fall back color.
        /// </summary>
        internal static Color FallbackColor
        {
            get
            {
                return FALLBACK_COLOR;

            }
        }

        /// <summary>
        /// Gets or sets the dash array.
        /// </summary>
        internal float[] DashArray
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the dash style.
        /// </summary>
        internal DashStyle DashStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the end line cap.
        /// </summary>
        protected LineCap EndLineCap
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the formula point collection.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        internal FormulaPoint[] FormulaPoints
        {
            get
            {
                return this._formulaPoints;
            }

            set
            {
                this._formulaPoints = value;
            }
        }

        /// <summary>
        /// Gets or sets the origin x.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        internal float OriginX
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the origin y.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        internal float OriginY
        {
            get
            {
                return this._originY;
            }

            set
            {
                this._originY = value;
            }
        }

        /// <summary>
        /// Gets or sets the pen color.
        /// </summary>
        internal Color PenColor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the pen color index.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        internal StandardColorIndex PenColorIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the pen opacity.
        /// </summary>
        internal float PenOpacity
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the pen width.
        /// </summary>
        internal float PenWidth
        {
            get
            {
                return this._penWidth;
            }

            set
            {
                this._penWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the pen height index.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        internal StandardWidthIndex PenWidthIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the start line cap.
        /// </summary>
        protected LineCap StartLineCap
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the tail x.
        /// </summary>
        internal float TailX
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the tail y.
        /// </summary>
        internal float TailY
        {
            get
            {
                return this._tailY;
            }

            set
            {
                this._tailY = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the rectangle enclosing all given points.
        /// </summary>
        /// <param name="points"></param>
        internal RectangleF BoundingRectangle(PointF[] points)
        {
            // An empty input returns a zero-sized rectangle at (0,0). The first point seeds the
            // rectangle, and each later point only widens it. Example: points (2,3) then (0,5)
            // give X=0, Y=3, Width=2, Height=2.
            RectangleF boundingRect = new RectangleF(0.0f, 0.0f, 0.0f, 0.0f);
            int numI = 0;
            foreach (PointF point in points)
            {
                if (numI == 0)
                {
                    boundingRect.X = point.X;
                    boundingRect.Y = point.Y;
                    boundingRect.Width = 0.0f;
                    boundingRect.Height = 0.0f;
                }
                else
                {
                    // A point left of X moves X to it and grows Width by the same amount, so the
                    // right edge stays where it was.
                    if (boundingRect.X - point.X > 0.0f)
                    {
                        boundingRect.Width = boundingRect.Width + boundingRect.X - point.X;
                        boundingRect.X = boundingRect.X - (boundingRect.X - point.X);
                    }
                    else if (point.X - boundingRect.X - boundingRect.Width > 0.0f)
                    {
                        boundingRect.Width = boundingRect.Width + point.X - boundingRect.X - boundingRect.Width;
                    }
                    if (boundingRect.Y - point.Y > 0.0f)
                    {
                        boundingRect.Height = boundingRect.Height + boundingRect.Y - point.Y;
                        boundingRect.Y = boundingRect.Y - (boundingRect.Y - point.Y);
                    }
                    else if (point.Y - boundingRect.Y - boundingRect.Height > 0.0f)
                    {
                        boundingRect.Height = boundingRect.Height + point.Y - boundingRect.Y - boundingRect.Height;
                    }
                }
                numI++;
            }
            return boundingRect;
        }

        /// <summary>
        ///  Returns the dash style.
        /// </summary>
        /// <param name="dashArray"></param>
        /// <returns></returns>
        internal string DashStyleGfxString(float[] dashArray)
        {
            string strTmp = string.Empty;
            if (dashArray == null)
            {
                return string.Empty;
            }
            foreach (float singleE in dashArray)
            {
                if (strTmp != string.Empty)
                {
                    strTmp = strTmp + " ";
                }
                // Commas are turned into dots so cultures that use a decimal comma still write dot
                // decimals. Example: {2, 1.5} gives ` dashstyle="2 1.5"`.
                strTmp = strTmp + singleE.ToString().Replace(',', '.');
            }
            // An empty array writes nothing, the same as null.
            if (strTmp != string.Empty)
            {
                return " dashstyle=\"" + strTmp + "\"";
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the line cap string.
        /// </summary>
        /// <param name="lineCap"></param>
        /// <returns></returns>
        internal string LineCapGfxString(LineCap lineCap)
        {
            // Only Square and Round are written. Any other cap leaves the attribute out.
            if (lineCap == LineCap.Square)
            {
                return " endcap=\"square\"";
            }
            else if (lineCap == LineCap.Round)
            {
                return " endcap=\"round\"";
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the opacy string.
        /// </summary>
        internal string OpacyGfxString(float opacy)
        {
            // An opacity of exactly 1 is treated as the default and left out. Other values are
            // written with a dot decimal, e.g. 0.5 gives ` opacity="0.5"`.
            if (opacy != 1)
            {
                return " opacity=\"" + opacy.ToString().Replace(',', '.') + "\"";
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the pen color index string.
        /// </summary>
        /// <returns></returns>
        internal string PenColorIndexGfxString()
        {
            // The index is written as its numeric short value.
            return "pen-color-index=\"" + ((short)this.PenColorIndex).ToString() + "\"";
        }

        /// <summary>
        /// Returns the pen width index string.
        /// </summary>
        /// <returns></returns>
        internal string PenWidthIndexGfxString()
        {
            return "pen-width-index=\"" + ((short)this.PenWidthIndex).ToString() + "\"";
        }

        /// <summary>
        /// Calculates the points of the formula point collection within the given dimension.
        /// </summary>
        /// <param name="symbolDimension"></param>
        /// <param name="scaling"></param>
        /// <returns></returns>
        internal PointF[] Points(RectangleF symbolDimension, float scaling = 1f)
        {
            if (this.FormulaPoints != null)
            {
                // An empty dimension falls back to the rectangle spanned by origin and tail.
                // Example: origin (10,20), tail (60,80) gives 10,20,50,60.
                if (symbolDimension.Equals(RectangleF.Empty))
                {
                    symbolDimension = new RectangleF(this.OriginX, this.OriginY, this.TailX - this.OriginX, this.TailY - this.OriginY);
                }
                return FormulaPoint.ToPointFArray(this.FormulaPoints, symbolDimension.Left, symbolDimension.Top, symbolDimension.Width, symbolDimension.Height, scaling);
            }
            return null;
        }

        /// <summary>
        /// Parses a string.
        /// </summary>
        /// <param name="strString"></param>
        /// <param name="strStartDelimiter1"></param>
        /// <param name="chrStartDelimiter2"></param>
        /// <param name="chrEndDelimiter1"></param>
        /// <param name="chrEndDelimiter2"></param>
        /// <returns></returns>
        internal static string Substring(string strString, string strStartDelimiter1, char chrStartDelimiter2, char chrEndDelimiter1, char chrEndDelimiter2 = CHR_ZERO)
        {
            int numPos1 = 0;
            int numPos2 = 0;
            // The key is matched ordinally and case-sensitively, first occurrence only. Example:
            // `x="10"` with key "x" and quote delimiters gives "10".
            numPos1 = strString.IndexOf(strStartDelimiter1, System.StringComparison.Ordinal);
            if (numPos1 < 0)
            {
                return "";
            }
            numPos1 = numPos1 + strStartDelimiter1.Length;
            // The second start delimiter is optional. CHR_ZERO means the value begins right after
            // the key.
            if (chrStartDelimiter2 != CHR_ZERO)
            {
                numPos1 = strString.IndexOf(chrStartDelimiter2, numPos1);
                if (numPos1 < 0)
                {
                    return "";
                }
                numPos1 = numPos1 + 1;
            }
            numPos2 = strString.IndexOf(chrEndDelimiter1, numPos1);
            // The second end delimiter is tried only when the first is not found and a second one
            // is given.
            if ((chrEndDelimiter2 != CHR_ZERO) & numPos2 < 0)
            {
                numPos2 = strString.IndexOf(chrEndDelimiter2, numPos1);
                if (numPos2 < 0)
                {
                    return "";
                }
            }
            // The result is trimmed, so surrounding spaces inside the quotes are dropped.
            return strString.Substring(numPos1, numPos2 - numPos1).Trim();
        }

        /// <summary>
        /// Converts a drawing rectangle to a drawing point array.
        /// </summary>
        /// <returns></returns>
        internal static PointF[] ToPointFArray(RectangleF objDimension)
        {
            // Index 0 is the top-left corner and index 1 the bottom-right.
            PointF[] objPointFArray = new PointF[2];
            objPointFArray[0].X = objDimension.Left;
            objPointFArray[0].Y = objDimension.Top;
            objPointFArray[1].X = objDimension.Right;
            objPointFArray[1].Y = objDimension.Bottom;
            return objPointFArray;
        }

        /// <summary>
        /// Converts a text to single values.
        /// </summary>
        /// <returns></returns>
        internal static float[] ToSingles(string strSingles)
        {
            string[] strSinglesArray = null;
            float[] numSingleArray = null;

            //e.g. Texts -> "?2 ?2 ?2 0.1"
            strSingles = strSingles.Replace(System.Convert.ToChar(" "), System.Convert.ToChar(","));
            // Example: "?2 ?2 ?2 0.1" becomes "2,2,2,0.1", which gives the values 2, 2, 2 and 0.1.
            strSingles = strSingles.Replace("?", "");
            strSinglesArray = strSingles.Split(System.Convert.ToChar(","));
            if (strSinglesArray.Length != 0)
            {
                numSingleArray = new float[strSinglesArray.Length];
                for (int numI = 0; numI <= strSinglesArray.Length - 1; numI++)
                {
                    // Dots are swapped for the current culture's currency decimal separator before
                    // Convert.ToSingle parses with that culture.
                    numSingleArray[numI] = System.Convert.ToSingle(strSinglesArray[numI].Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator));
                }
            }
            return numSingleArray;
        }

        /// <summary>
        /// Parses the color from a sml color string.
        /// </summary>
        /// <param name="htmlColor">the color string</param>
        protected void ParsePenColor(string htmlColor)
        {
            // Hex colours are passed without the '#' and keep their case. Every other value is
            // compared upper-cased.
            if (htmlColor.StartsWith("#"))
            {
                this.PenColor = PenInfoTriple.SolidColor(htmlColor.Substring(1));
                this.PenColorIndex = StandardColorIndex.EXPLICIT;
            }
            else
            {
                htmlColor = htmlColor.ToUpper();
                // "none" gives an explicit Color.Empty and stops there.
                if (htmlColor.Equals("NONE"))
                {
                    this.PenColor = Color.Empty;
                    this.PenColorIndex = StandardColorIndex.EXPLICIT;
                    return;
                }
                // An unknown or empty value resets the pen to the explicit fallback colour. "?LC1"
                // to "?LC3" switch to a standard colour slot, and PenColor keeps the fallback.
                this.PenColor = FALLBACK_COLOR;
                this.PenColorIndex = StandardColorIndex.EXPLICIT;
                if (!string.IsNullOrEmpty(htmlColor))
                {
                    if (htmlColor.Equals("?LC1"))
                    {
                        this.PenColorIndex = StandardColorIndex.COLOR_1;
                        return;
                    }
                    else if (htmlColor.Equals("?LC2"))
                    {
                        this.PenColorIndex = StandardColorIndex.COLOR_2;
                        return;
                    }
                    else if (htmlColor.Equals("?LC3"))
                    {
                        this.PenColorIndex = StandardColorIndex.COLOR_3;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the line width string.
        /// </summary>
        /// <param name="htmlPenWidth"></param>
        protected void ParsePenWidth(string htmlPenWidth)
        {
            // An empty width gives a settled width of 0.
            if (string.IsNullOrEmpty(htmlPenWidth))
            {
                this.PenWidth = 0.0f;
                this.PenWidthIndex = StandardWidthIndex.SETTELED;
            }
            else
            {
                // A trailing "px" in any case is stripped, so "4px" parses as 4.
                if (htmlPenWidth.ToLower().EndsWith("px"))
                {
                    htmlPenWidth = htmlPenWidth.Substring(0, htmlPenWidth.Length - 2).ToUpper();
                }
                else
                {
                    htmlPenWidth = htmlPenWidth.ToUpper();
                }
                if (!string.IsNullOrEmpty(htmlPenWidth))
                {
                    // "?LW1" to "?LW3" select a standard width slot. PenWidth is set to 0 because
                    // the width then comes from the pen triple.
                    if (htmlPenWidth.Equals("?LW1"))
                    {
                        this.PenWidth = 0.0f;
                        this.PenWidthIndex = StandardWidthIndex.WIDTH_1;
                        return;
                    }
                    else if (htmlPenWidth.Equals("?LW2"))
                    {
                        this.PenWidth = 0.0f;
                        this.PenWidthIndex = StandardWidthIndex.WIDTH_2;
                        return;
                    }
                    else if (htmlPenWidth.Equals("?LW3"))
                    {
                        this.PenWidth = 0.0f;
                        this.PenWidthIndex = StandardWidthIndex.WIDTH_3;
                        return;
                    }
                    else
                    {
                        // Text that does not parse as a number becomes a settled width of 0
                        // instead of an exception.
                        try
                        {
                            this.PenWidth = System.Convert.ToSingle(htmlPenWidth, System.Globalization.CultureInfo.InvariantCulture);
                            this.PenWidthIndex = StandardWidthIndex.SETTELED;
                        }
                        catch
                        {
                            this.PenWidth = 0.0f;
                            this.PenWidthIndex = StandardWidthIndex.SETTELED;
                        }

                    }
                }
                else
                {
                    this.PenWidth = 0.0f;
                    this.PenWidthIndex = StandardWidthIndex.SETTELED;
                }
            }
        }
        #endregion

        #region Abstract Methods

        /// <summary>
        /// Parses the shape symbol.
        /// </summary>
        internal abstract void ParseDefinition(string geometryDefinion);

        /// <summary>
        /// Draws the symbol for the shape itself.
        /// </summary>
        internal abstract void Draw(RectangleF shapeDimension, BrushInfoTriple mergedBrushInfoTriple,
                    PenInfoTriple mergedPenInfoTriple, bool isShadow, TypedSymbol parentSymbol);
        #endregion

        #region Protected methods
        /// <summary>
        /// Converts a pen color index (0: color1, 1: color2, 2: color3, 3: setted color)
        /// </summary>
        /// <param name="penInfoTriple">The pen color.(color1, color2, color3)</param>
        /// <param name="predefinedColorIndex">index of pen color</param>
        /// <param name="predefinedColor">pen color</param>
        /// <returns></returns>
        protected Color ToColor(PenInfoTriple penInfoTriple, StandardColorIndex predefinedColorIndex, Color predefinedColor)
        {
            // COLOR_1 to COLOR_3 map to triple entries 0 to 2. EXPLICIT returns the given colour.
            // A null triple or an unknown index gives Color.Empty.
            if (penInfoTriple == null)
            {
                return System.Drawing.Color.Empty;
            }
            switch (predefinedColorIndex)
            {
                case Utilities.StandardColorIndex.COLOR_1:
                    {
                        return penInfoTriple[0].Color;
                    }
                case Utilities.StandardColorIndex.COLOR_2:
                    {
                        return penInfoTriple[1].Color;
                    }
                case Utilities.StandardColorIndex.COLOR_3:
                    {
                        return penInfoTriple[2].Color;
                    }
                case Utilities.StandardColorIndex.EXPLICIT:
                    {
                        return predefinedColor;
                    }
                default:
                    {
                        return System.Drawing.Color.Empty;
                    }
            }
        }

        /// <summary>
        /// Converts a pen color index to a html color string.
        /// </summary>
        protected string ToHtmlColor(PenInfoTriple penInfoTriple, StandardColorIndex predefinedColorIndex, Color predefinedColor)
        {
            if (penInfoTriple == null)
            {
                return "NONE";
            }
            switch (predefinedColorIndex)
            {
                case Utilities.StandardColorIndex.COLOR_1:
                    {
                        return penInfoTriple.HtmlColorString(0);
                    }
                case Utilities.StandardColorIndex.COLOR_2:
                    {
                        return penInfoTriple.HtmlColorString(1);
                    }
                case Utilities.StandardColorIndex.COLOR_3:
                    {
                        return penInfoTriple.HtmlColorString(2);
                    }
                case Utilities.StandardColorIndex.EXPLICIT:
                    {
                        // Both an empty colour and Transparent are written as "NONE".
                        if (predefinedColor.IsEmpty || predefinedColor.ToArgb() == System.Drawing.Color.Transparent.ToArgb())
                        {
                            return "NONE";
                        }
                        else
                        {
                            // The alpha channel is masked off, so only RGB is written. Example:
                            // ARGB 0x80FF0000 gives "#FF0000".
                            return System.String.Format("#{0:X6}", predefinedColor.ToArgb() & 0xFFFFFF);
                        }
                    }
                default:
                    {
                        return "NONE";
                    }
            }
        }

        /// <summary>
        /// Converts a pen width index (0: width1, 1: width2, 2: width3, 3: setted width)
        /// </summary>
        /// <param name="penInfoTriple">The pen widths.(width1, width2, width3)</param>
        /// <param name="numWidthIndex">index of pen width</param>
        /// <param name="fltFallbackWidth">pen width</param>
        protected float ToPenWidth(PenInfoTriple penInfoTriple, StandardWidthIndex numWidthIndex, float fltFallbackWidth)
        {
            // WIDTH_1 to WIDTH_3 map to triple entries 0 to 2. SETTELED returns the given width. A
            // null triple or an unknown index gives 0.
            if (penInfoTriple == null)
            {
                return 0.0f;
            }
            switch (numWidthIndex)
            {
                case StandardWidthIndex.WIDTH_1:
                    {
                        return penInfoTriple[0].Width;
                    }
                case StandardWidthIndex.WIDTH_2:
                    {
                        return penInfoTriple[1].Width;
                    }
                case StandardWidthIndex.WIDTH_3:
                    {
                        return penInfoTriple[2].Width;
                    }
                case StandardWidthIndex.SETTELED:
                    {
                        return fltFallbackWidth;
                    }
                default:
                    {
                        return 0.0f;
                    }
            }
        }
        #endregion


        /// <summary>
        /// Erzeugt aus eine BrushInfoTriple, Farb-Index und eine voreingestellte Farbe eine 
        /// BrushInfo fuer das letzte zu zeichnende Kind 
        /// </summary>
        /// <param name="brushInfoTriple">Die Farbe die verbinden angezeigt werden soll.(Farbe 1, Farbe 2, Farbe 3)</param>
        /// <param name="predefinedColorIndex">Farbindex</param>
        /// <param name="predefinedColor">voreingestellte Farbe</param>
        /// <returns></returns>
        protected internal BrushInfo DertermineBrushInfo(BrushInfoTriple brushInfoTriple, StandardColorIndex predefinedColorIndex, Color predefinedColor)
        {
            // Builds the BrushInfo for the given colour index. COLOR_1 to COLOR_3 return the
            // triple's own entries 0 to 2. EXPLICIT builds a new BrushInfo from the given colour.
            // A null triple or an unknown index gives a BrushInfo with Color.Empty.
            if (brushInfoTriple == null)
            {
                return new BrushInfo(null, null, Color.Empty, null);
            }
            switch (predefinedColorIndex)
            {
                case Utilities.StandardColorIndex.COLOR_1:
                    {
                        return brushInfoTriple[0]; //color1;
                    }
                case Utilities.StandardColorIndex.COLOR_2:
                    {
                        return brushInfoTriple[1]; //color2;
                    }
                case Utilities.StandardColorIndex.COLOR_3:
                    {
                        return brushInfoTriple[2]; //color3;
                    }
                case Utilities.StandardColorIndex.EXPLICIT:
                    {
                        return new BrushInfo(null, null, predefinedColor, null);
                    }
                default:
                    {
                        return new BrushInfo(null, null, Color.Empty, null);
                    }
            }
        }
    }
}
