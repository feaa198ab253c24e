/*
 * Holds the fill settings shared by area-like canvas elements and turns them into GDI+ brushes.
 * The constructor sets a solid fill with fallback colors. Subclasses then fill the protected
 * fields by passing style text through ParseBrushColor, ParseFillType, ParseFillMethod and
 * ParseFillAngel, and each of these maps empty or unknown input to a default instead of failing.
 * GetBrush later reads _fillType, _fillAngle and _fillCenterPoint to choose a radial, linear or
 * single-color brush from two BrushInfo colors. CenterPoint averages a vertex list.
 */
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Canvas.Utilities;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>表示一个面图形元素</summary>
    internal abstract class AreaShapeElementBase : ShapeElementBase
    {
        #region 定义字段

        /// <summary> 填充区画刷颜色第一个ID(预定义画刷类时使用 ) </summary>
        protected StandardColorIndex _predefinedBrushColorIndex;

        /// <summary> 填充区画刷明确的颜色第一个(预定义画刷类时使用 ) </summary>
        protected Color _explicitPredefinedBrushColor;
        /// <summary> 填充区画刷颜色第二个ID(预定义画刷类时使用 ) </summary>
        protected StandardColorIndex _predefinedBrushColorIndex2;
        /// <summary> 填充区画刷明确的颜色第二个(预定义画刷类时使用 ) </summary>
        protected Color _explicitPredefinedBrushColor2;
        /// <summary> 填充区域颜画刷不透明度(预定义画刷类时使用 )</summary>
        protected float _predefinedBrushOpacity;
        /// <summary> 填充区域颜画刷不透明度(预定义画刷类时使用 )</summary>
        protected float _predefinedBrushOpacity2;
        /// <summary> 填充区域画刷类型 </summary>
        protected FillType _fillType;
        /// <summary> 渐变填充区域渐变方法(当fillType = GRADIENT有用 )</summary>
        protected FillMethod _fillMethod;
        /// <summary> 渐变填充角度 (当fillType = GRADIENT有用,此角度对应于两画刷连线的水平夹角,逆时针方向,取值范围0～360度)</summary>
        protected float _fillAngle;
        /// <summary> 光源中心坐标。当_fillType = GRADIENTRADIAL有用,缺省为参考区域的中心。</summary>
        protected FormulaPoint _fillCenterPoint;

        #endregion


        /// <summary>启用默认构造函数</summary>
        /// <param name="canvas">canvas </param>
        /// <param name="geometryDefinition">几何数据定义串</param>
        /// <param name="positionX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="positionY">元素在背景板中的Y轴逻辑坐标</param>
        /// <param name="tailX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="tailY">元素在背景板中的Y轴逻辑坐标</param>
        public AreaShapeElementBase(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
            : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
        {
            // These defaults hold until a subclass parse overwrites them. EXPLICIT is also what
            // ParseBrushColor returns for every input other than the ?BC1 to ?BC3 tokens.
            this._predefinedBrushColorIndex = StandardColorIndex.EXPLICIT;  //画刷颜色ID
            this._explicitPredefinedBrushColor = ShapeElementBase.FallbackColor; //明确颜色
            // Opacity starts at 0, but the subclass parsers shown reset it to 1.0 before reading
            // fill-opacity, so this 0 is replaced whenever one of them runs.
            this._predefinedBrushOpacity = 0.0f;

            // SOLID with method NONE sends GetBrush to its single-color branch until a fill-type
            // key says otherwise.
            this._fillType = FillType.SOLID; //实心填充
            this._fillMethod = FillMethod.NONE;  //不渐变
            this._fillAngle = 0;
            // A null center makes GetBrush fall back to its built-in formula center for radial
            // fills.
            this._fillCenterPoint = null;
            //以下为默认渐变
            this._predefinedBrushColorIndex2 = StandardColorIndex.EXPLICIT;  //画刷颜色ID
            // The second color set mirrors the first; subclasses overwrite the color and index
            // only when the fill type is not SOLID.
            this._explicitPredefinedBrushColor2 = ShapeElementBase.FallbackColor; //明确颜色
            this._predefinedBrushOpacity2 = 0.0f;
        }

        /// <summary>获取多边形的重心坐标；</summary>
        /// <param name="points">多边形点集</param>
        /// <returns>重心点坐标</returns>
        internal PointF CenterPoint(PointF[] points)
        {
            // Averages the vertices rather than computing the area centroid: (0,0), (4,0), (4,2)
            // gives (8/3, 2/3). A repeated vertex therefore pulls the result toward itself.
            PointF pointCenter = new PointF(0.0f, 0.0f);
            foreach (PointF point in points)
            {
                pointCenter.X += point.X;
                pointCenter.Y += point.Y;
            }
            // Guards the division: an empty array returns (0,0), while a null array already fails
            // in the foreach above.
            if (points.Length > 0)
            {
                pointCenter.X = pointCenter.X / points.Length;
                pointCenter.Y = pointCenter.Y / points.Length;
            }
            return pointCenter;
        }

        /// <summary>根据填充类型生成画刷；
        /// 该成员对应XML中的fill-type等参数</summary>
        /// <param name="reference">画刷的参考范围，即一个参考矩形</param>
        /// <param name="symbolDimension">与画刷关于变量的数据</param>
        /// <param name="brushInfo1">画刷1描述参数</param>
        /// <param name="brushInfo2">画刷2描述参数</param>
        internal Brush GetBrush(RectangleF reference, RectangleF symbolDimension, BrushInfo brushInfo1, BrushInfo brushInfo2)
        {
            // Only GRADIENTRADIAL and GRADIENT get gradient brushes; SOLID, TILE, PATTERN and
            // FRAME all end in the single-color branches below. The result is a new GDI+ brush,
            // which the caller must dispose.
            Brush brush = null;
            if (this._fillType == FillType.GRADIENTRADIAL)//fill-type
            {
                // 产生放射状渐变
                if (reference.Equals(RectangleF.Empty))
                {
                    // The radial branch needs both rectangles, because reference shapes the
                    // ellipse and symbolDimension feeds the center formula.
                    throw new ArgumentNullException("boundings");
                }
                if (symbolDimension.Equals(RectangleF.Empty))
                {
                    throw new ArgumentNullException("symbolDimension");
                }
                // The gradient runs over the ellipse inscribed in reference. It blends from the
                // brushInfo1 center color to the brushInfo2 surround color at the ellipse
                // boundary.
                GraphicsPath path = new GraphicsPath();
                path.AddEllipse(reference);
                brush = new PathGradientBrush(path);
                ((PathGradientBrush)brush).CenterColor = brushInfo1.Color; //fill-color
                ((PathGradientBrush)brush).SurroundColors = new Color[] { brushInfo2.Color }; //fill-color2

                // A configured fill-cx/fill-cy point is resolved against symbolDimension's left,
                // top, width and height at scale 1.0, so the center follows the symbol's box, not
                // the ellipse.
                if (this._fillCenterPoint != null)
                {
                    PointF[] arrCenterPoint = FormulaPoint.ToPointFArray(new FormulaPoint[] { this._fillCenterPoint },
                          symbolDimension.Left, symbolDimension.Top, symbolDimension.Width, symbolDimension.Height, 1.0f);
                    ((PathGradientBrush)brush).CenterPoint = arrCenterPoint[0];
                }
                else //如果不存在，则设置默认值
                {
                    // Without fill-cx/fill-cy the center comes from this fixed formula, evaluated
                    // in the same way as a configured one.
                    PointF[] arrCenterPoint = FormulaPoint.ToPointFArray(new FormulaPoint[] { new FormulaPoint("?X+?W*0.5", "?Y+0.5*?H") },
                          symbolDimension.Left, symbolDimension.Top, symbolDimension.Width, symbolDimension.Height, 1.0f);
                    ((PathGradientBrush)brush).CenterPoint = arrCenterPoint[0];
                }
            }
            else if (this._fillType == FillType.GRADIENT)//fill-type
            {
                // 生成渐变填充区域
                if (reference.Equals(RectangleF.Empty))
                {
                    throw new ArgumentNullException("boundings");
                }
                // _fillAngle is passed to LinearGradientBrush as degrees, blending brushInfo1 into
                // brushInfo2 across reference. symbolDimension plays no part in this branch.
                brush = new LinearGradientBrush(reference, brushInfo1.Color, brushInfo2.Color, this._fillAngle);
            }
            else if (reference.Equals(RectangleF.Empty))
            {
                // An empty reference leaves no bounds to fit, so the BrushInfo builds its brush
                // without a rectangle.
                brush = brushInfo1.ToBrush();//单色实心画刷
            }
            else
            {
                brush = brushInfo1.ToBrush(reference);//单色实心画刷  
            }

            return brush;
        }

        #region 辅助函数
        /// <summary>从EXTRA区解析获取所需字符串</summary>
        /// <param name="colorString">外部填充色定义</param>
        /// <param name="colorIndex">颜色ID</param>
        /// <param name="explicitColor">外部填充色的ARGB值</param>
        protected void ParseBrushColor(string colorString, out StandardColorIndex colorIndex, out Color explicitColor)
        {
            // Null or empty text means no fill: Color.Empty with the EXPLICIT index, the same
            // result as the keyword NONE.
            if (string.IsNullOrEmpty(colorString))
            {
                explicitColor = Color.Empty;
                colorIndex = StandardColorIndex.EXPLICIT;
            }
            else
            {
                // A leading '#' marks a literal color, and the text after it goes to
                // BrushInfoTriple.SolidColor for conversion.
                if (colorString.StartsWith("#"))
                {
                    explicitColor = BrushInfoTriple.SolidColor(colorString.Substring(1)); //为避免干扰，使用了这一句而未使用新建 Color 对象的方式。
                    colorIndex = StandardColorIndex.EXPLICIT;
                }
                else
                {
                    // Upper-casing makes NONE and the ?BC tokens case-insensitive, so '?bc2'
                    // selects COLOR_2.
                    colorString = colorString.ToUpper();
                    if (colorString.Equals("NONE"))
                    {
                        explicitColor = Color.Empty;
                        colorIndex = StandardColorIndex.EXPLICIT;
                    }
                    else
                    {
                        // Anything not matched below, such as a color name like 'red', keeps
                        // FALLBACK_COLOR with EXPLICIT. A ?BC token changes only the index and
                        // leaves the fallback color in explicitColor.
                        explicitColor = ShapeElementBase.FALLBACK_COLOR;
                        colorIndex = StandardColorIndex.EXPLICIT;
                        if (!(string.IsNullOrEmpty(colorString)))
                        {
                            if (colorString.Equals("?BC1"))
                            {
                                colorIndex = StandardColorIndex.COLOR_1;
                            }
                            else
                            {
                                if (colorString.Equals("?BC2"))
                                {
                                    colorIndex = StandardColorIndex.COLOR_2;
                                }
                                else
                                {
                                    if (colorString.Equals("?BC3"))
                                    {
                                        colorIndex = StandardColorIndex.COLOR_3;
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>从EXTRA区解析获取所需字符串</summary>
        /// <param name="fillAngelString">填充角度定义</param>
        /// <param name="fillAngel">填充角度的数值</param>
        protected void ParseFillAngel(String fillAngelString, out float fillAngel)
        {
            // Null or empty text gives 0, so a gradient without fill-angle runs at 0 degrees.
            if (string.IsNullOrEmpty(fillAngelString))
            {
                fillAngel = 0;
            }
            else
            {
                try
                {
                    // Convert.ToSingle uses the current culture, unlike the invariant-culture
                    // opacity parsing in the subclasses, so decimal text can read differently or
                    // fail by locale. Any exception yields 0, so 'abc' becomes 0.
                    fillAngel = Convert.ToSingle(fillAngelString);
                }
                catch
                {
                    fillAngel = 0;
                }
            }
        }
        /// <summary>从EXTRA区解析获取所需字符串</summary>
        /// <param name="fillMethodString">渐变填充方法定义</param>
        /// <param name="fillMethod">填充方法的具体枚举值</param>
        protected void ParseFillMethod(String fillMethodString, out FillMethod fillMethod)
        {
            // Null or empty text gives NONE, the same result as an unknown word.
            if (string.IsNullOrEmpty(fillMethodString))
            {
                fillMethod = FillMethod.NONE;
            }
            else
            {
                // Matching trims the text and ignores case, so ' Linear ' gives LINEAR.
                if (fillMethodString.Trim().ToLower() == "none")
                {
                    fillMethod = FillMethod.NONE;
                }
                else
                {
                    if (fillMethodString.Trim().ToLower() == "linear")
                    {
                        fillMethod = FillMethod.LINEAR;
                    }
                    else
                    {
                        if (fillMethodString.Trim().ToLower() == "sigma")
                        {
                            fillMethod = FillMethod.SIGMA;
                        }
                        else
                        {
                            if (fillMethodString.Trim().ToLower() == "any")
                            {
                                fillMethod = FillMethod.ANY;
                            }
                            else
                            {
                                fillMethod = FillMethod.NONE;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>从EXTRA区解析获取所需字符串</summary>
        /// <param name="fillTypeString">填充类型定义</param>
        /// <param name="fillType">填充类型的多个枚举值中的一个</param>
        protected void ParseFillType(String fillTypeString, out FillType fillType)
        {
            // Empty text and any unrecognised word both give SOLID, so GetBrush then builds a
            // single-color brush.
            if (string.IsNullOrEmpty(fillTypeString))
            {
                //缺省为实心填充
                fillType = FillType.SOLID;
            }
            else
            {
                // Matching trims the text and ignores case in the same way as ParseFillMethod, so
                // 'Gradient' selects GRADIENT.
                if (fillTypeString.Trim().ToLower() == "solid")
                {
                    fillType = FillType.SOLID;
                }
                else
                {
                    if (fillTypeString.Trim().ToLower() == "gradient")
                    {
                        fillType = FillType.GRADIENT;
                    }
                    else
                    {
                        // The whole word must match: 'gradient radial' with a space falls through
                        // to SOLID.
                        if (fillTypeString.Trim().ToLower() == "gradientradial")
                        {
                            fillType = FillType.GRADIENTRADIAL;
                        }
                        else
                        {
                            if (fillTypeString.Trim().ToLower() == "tile")
                            {
                                fillType = FillType.TILE;
                            }
                            else
                            {
                                if (fillTypeString.Trim().ToLower() == "pattern")
                                {
                                    fillType = FillType.PATTERN;
                                }
                                else
                                {
                                    if (fillTypeString.Trim().ToLower() == "frame")
                                    {
                                        fillType = FillType.FRAME;
                                    }
                                    else
                                    {
                                        //缺省为实心填充
                                        fillType = FillType.SOLID;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
