/*
 * Parses a polyline element whose vertices come from the points attribute and whose style supplies
 * fill, stroke and corner-join settings. The constructor calls ParseDefinition after
 * AreaShapeElementBase has set the fill defaults. Because the call is virtual, a subclass such as
 * PolygonShapeElementBase has its own override run here instead. Parsed values land in the
 * inherited fill fields, the pen properties and _numLineJoin, and GetBrush later reads the fill
 * fields.
 */
using System.Xml.XPath;
using System;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Canvas.Utilities;
using System.Drawing.Drawing2D;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>表示一个折线图形元素</summary>
    internal abstract class PolylineShapeElementBase : AreaShapeElementBase
    {
        /// <summary>
        /// Corner style for joined segments. It is set only from a bevel or round stroke-linejoin;
        /// otherwise it keeps the enum default, Miter.
        /// </summary>
        protected LineJoin _numLineJoin;

        /// <summary>启用默认构造函数</summary>
        /// <param name="canvas">canvas </param>
        /// <param name="geometryDefinition">几何数据定义串</param>
        /// <param name="positionX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="positionY">元素在背景板中的Y轴逻辑坐标</param>
        /// <param name="tailX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="tailY">元素在背景板中的Y轴逻辑坐标</param>
        public PolylineShapeElementBase(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
            : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
        {
            // The virtual call reaches the most-derived override, so for a polygon this runs
            // PolygonShapeElementBase's parser, not the one below.
            ParseDefinition(geometryDefinition);
        }

        #region 解析方法
        /// <summary>解析给定的源，并初始化各个实例数据</summary>
        /// <param name="geometryDefinion">几何数据定义串</param>
        internal override void ParseDefinition(string geometryDefinion)
        {
            #region 解析几何路径
            //折线顶点
            FormulaPoints = FormulaPoint.FromPointListString(Substring(geometryDefinion, "points", '\"', '\"'));
            #endregion
            
            #region 解析样式段。
            // A missing style or a lone ';' becomes empty text, so no key is found and the
            // defaults remain.
            string styleString = Substring(geometryDefinion, "style", '\"', '\"');
            if (styleString == null || styleString == ";")
            {
                styleString = "";
            }
            string[] styleStringis = styleString.Split(';');
            String strInEntity = "";
            string fillPColorString = "";
            string fillPOpacityString = "";
            string fillTypeString = "";
            string fillMethodString = "";
            string fillAngleString = "";
            string fillCxString = "";
            string fillCyString = "";
            string fillSColorString = "";
            string fillSOpacityString = "";
            string penColorString = "";
            string penOpacityString = "";
            string penWidthString = "";
            string dashArray = "";
            string lineCap = "";
            string lineJoin = "";
            foreach (string styleStringi in styleStringis)
            {
                // Each entry is trimmed before prefix matching, so ' fill:#FF0000' still matches.
                // A key written twice keeps its last value.
                strInEntity = styleStringi.Trim();
                if (strInEntity.StartsWith("fill:")) //填充颜色1
                {
                    fillPColorString = strInEntity.Substring(5).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-opacity:")) //填充颜色1不透明度
                {
                    fillPOpacityString = strInEntity.Substring(13).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-type:")) //填充类型
                {
                    fillTypeString = strInEntity.Substring(10).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-method:")) //渐变方式
                {
                    fillMethodString = strInEntity.Substring(12).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-angle:")) //渐变角度
                {
                    fillAngleString = strInEntity.Substring(11).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-cx:")) //光源坐标
                {
                    fillCxString = strInEntity.Substring(8).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-cy:")) //光源坐标
                {
                    fillCyString = strInEntity.Substring(8).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-color2:")) //填充颜色2
                {
                    fillSColorString = strInEntity.Substring(12).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("fill-opacity2:")) //填充颜色2不透明度
                {
                    fillSOpacityString = strInEntity.Substring(14).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("stroke:")) //线条颜色
                {
                    penColorString = strInEntity.Substring(7).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("stroke-opacity:")) //画笔不透明度,取值0～1
                {
                    penOpacityString = strInEntity.Substring(15).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("stroke-width:")) //画笔宽度
                {
                    penWidthString = strInEntity.Substring(13).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("stroke-dasharray:")) //虚线样式
                {
                    dashArray = strInEntity.Substring(17).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("stroke-linecap:")) //尖线类型
                {
                    lineCap = strInEntity.Substring(15).Replace("$", "").Trim();
                }
                if (strInEntity.StartsWith("stroke-linejoin:")) //角类型
                {
                    lineJoin = strInEntity.Substring(16).Replace("$", "").Trim();
                }
            }


            //画刷颜色1
            ParseBrushColor(fillPColorString, out this._predefinedBrushColorIndex, out this._explicitPredefinedBrushColor);
            //画刷颜色1不透明度,取值0～1
            this._predefinedBrushOpacity = 1.0f;
            if (!string.IsNullOrEmpty(fillPOpacityString))
            {
                // This throws on malformed text, and the parsing uses the invariant culture.
                this._predefinedBrushOpacity = float.Parse(fillPOpacityString, CultureInfo.InvariantCulture);
            }

            //填充类型
            if (!string.IsNullOrEmpty(fillTypeString))
            {
                // An absent fill-type keeps the current _fillType, which is SOLID from the
                // constructor.
                ParseFillType(fillTypeString, out this._fillType);
            }
            // Gradient method, angle, second color and center are read only for types other than
            // SOLID. For example, 'fill-type:gradient;fill-angle:45' sets _fillAngle to 45, while
            // the same angle with a solid fill is ignored.
            if (this._fillType != FillType.SOLID) //缺省为实心填充
            {
                //渐变填充方法
                ParseFillMethod(fillMethodString, out this._fillMethod);
                //渐变角度
                ParseFillAngel(fillAngleString, out this._fillAngle);

                //画刷颜色2
                ParseBrushColor(fillSColorString, out this._predefinedBrushColorIndex2, out this._explicitPredefinedBrushColor2);
                this._predefinedBrushOpacity2 = 1.0f;
                //填充颜色2不透明度
                if (!string.IsNullOrEmpty(fillSOpacityString))
                {
                    this._predefinedBrushOpacity2 = float.Parse(fillSOpacityString, CultureInfo.InvariantCulture);
                }
                //光源坐标
                if (!string.IsNullOrEmpty(fillCxString) && !string.IsNullOrEmpty(fillCyString))
                {
                    // Both fill-cx and fill-cy must be present; otherwise GetBrush's default
                    // center applies.
                    this._fillCenterPoint = FormulaPoint.CreateFromRaw(fillCxString, fillCyString);
                }
            }
            // Runs for every fill type, so a SOLID polyline still gets its second opacity from
            // fill-opacity2, or 1.0 when that key is absent.
            this._predefinedBrushOpacity2 = 1.0f;
            if (!string.IsNullOrEmpty(fillSOpacityString))
            {
                this._predefinedBrushOpacity2 = float.Parse(fillSOpacityString, CultureInfo.InvariantCulture);
            }
            //画笔颜色
            ParsePenColor(penColorString);

            //画笔不透明度,取值0～1
            PenOpacity = 1.0f;//此赋值很重要，默认为不透明。
            if (!string.IsNullOrEmpty(penOpacityString))
            {
                // A malformed stroke-opacity throws here; of the parsers shown, only the path
                // parser catches that case.
                PenOpacity = float.Parse(penOpacityString, CultureInfo.InvariantCulture);
            }

            //画笔宽度
            ParsePenWidth(penWidthString);

            //获取虚线样式
            if (!string.IsNullOrEmpty(dashArray))
            {
                // A non-null dash array switches the pen to DashStyle.Custom; a null result leaves
                // the dash style unchanged.
                DashArray = ToSingles(dashArray.Replace("$", ""));

                if (DashArray != null)
                {
                    DashStyle = DashStyle.Custom;
                }
            }

            //画笔类型
            if (lineCap.ToLower().StartsWith("round"))
            {
                // Cap matching is a case-insensitive prefix test that applies to both ends; any
                // other value keeps the existing caps.
                StartLineCap = LineCap.Round;
                EndLineCap = LineCap.Round;
            }
            else
            {
                if (lineCap.ToLower().StartsWith("square"))
                {
                    StartLineCap = LineCap.Square;
                    EndLineCap = LineCap.Square;
                }
            }

            //拼接角形状
            if (lineJoin.ToLower().StartsWith("bevel"))
            {
                // The prefix test ignores case, so 'Bevel' or 'ROUND' both match. Any other value
                // keeps the Miter default.
                _numLineJoin = LineJoin.Bevel;
                
            }
            else
            {
                if (lineJoin.ToLower().StartsWith("round"))
                {
                    _numLineJoin = LineJoin.Round;
                    
                }
            }
            #endregion
        }
        #endregion
    }
}
