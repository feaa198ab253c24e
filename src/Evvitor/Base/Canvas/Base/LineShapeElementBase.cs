/*
 * Reads a two-point line element from its definition text. The constructor sets pen defaults
 * (fallback color, WIDTH_1, flat caps) and then calls ParseDefinition. ParseDefinition takes the
 * x1/y1 and x2/y2 values into two FormulaPoints and applies the style attribute to pen color,
 * opacity, width, dash pattern and caps. Style entries it does not recognise are ignored, which
 * leaves the defaults in place.
 */
using System.Xml.XPath;
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Canvas.Utilities;
using System.Drawing.Drawing2D;


namespace Evvitor.Base.Canvas.Base
{
    /// <summary>表示一个线图形元素</summary>
    internal abstract class LineShapeElementBase : ShapeElementBase
    {
        /// <summary>启用默认构造函数</summary>
        /// <param name="canvas">canvas </param>
        /// <param name="geometryDefinition">几何数据定义串</param>
        /// <param name="positionX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="positionY">元素在背景板中的Y轴逻辑坐标</param>
        /// <param name="tailX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="tailY">元素在背景板中的Y轴逻辑坐标</param>
        public LineShapeElementBase(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
            : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
        {
            // These are set before ParseDefinition so that style keys missing from the definition
            // keep these values.
            PenColor = ShapeElementBase.FALLBACK_COLOR;                    //缺省颜色
            PenWidthIndex = StandardWidthIndex.WIDTH_1;                    //画笔宽度为WIDTH_1
            StartLineCap = LineCap.Flat;                                   //缺省画笔类型
            EndLineCap = LineCap.Flat;                                     //缺省画笔类型
            ParseDefinition(geometryDefinition);
        }

        #region 解析方法
        /// <summary>解析给定的源，并初始化各个实例数据</summary>
        /// <param name="geometryDefinition">几何数据定义串</param>
        internal override void ParseDefinition(string geometryDefinition)
        {
            //Line标签的点解析由于存在没有引号域拆分符的点分割字符串，因此单独解析
            //要求Line标签的点字符串为xi="number" yi="number"格式

            //线段顶点
            FormulaPoints = new FormulaPoint[2];
            // Index 0 is the start (x1,y1) and index 1 is the end (x2,y2). Each coordinate is the
            // text between the double quotes after its attribute name.
            FormulaPoints[0] = FormulaPoint.CreateFromRaw(Substring(
                geometryDefinition, "x1", '"', '"'), Substring(geometryDefinition, "y1", '"', '"'));
            FormulaPoints[1] = FormulaPoint.CreateFromRaw(Substring(
                geometryDefinition, "x2", '"', '"'), Substring(geometryDefinition, "y2", '"', '"'));

            
            string styleString = Substring(geometryDefinition,"style",'"','"');
            // A missing style or a lone ';' becomes empty text, which splits into one empty entry
            // that matches no prefix.
            if (styleString == null || styleString == ";")
            {
                styleString = "";
            }
            string[] styleStringis = styleString.Split(';');  
            String strInEntity = "";
            string penColorString = "";
            string penOpacityString = "";
            string penWidthString = "";
            string dashArray = "";
            string lineCap = "";
            foreach (string styleStringi in styleStringis)
            {
                // Each prefix includes its colon, so 'stroke:' never catches 'stroke-width:'. The
                // value is the text after the prefix with every '$' removed, so 'stroke-width:
                // $2$' gives '2'. A repeated key overwrites the earlier one.
                strInEntity = styleStringi.Trim();
                if (strInEntity.StartsWith("stroke:")) //线条颜色
                {
                    penColorString = strInEntity.Substring(7).Replace("$","").Trim();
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
            }


            //画笔颜色
            ParsePenColor(penColorString);
            
            //画笔不透明度,取值0～1
            PenOpacity = 1.0f;//此赋值很重要，默认为不透明。
            // float.Parse reads the value with the invariant culture and throws on bad text, so a malformed
            // stroke-opacity aborts construction of the element.
            if (!string.IsNullOrEmpty(penOpacityString))
            {
                PenOpacity = float.Parse(penOpacityString, System.Globalization.CultureInfo.InvariantCulture);
            }

            //线的宽度
            ParsePenWidth(penWidthString);

            //获取虚线样式
            if (!string.IsNullOrEmpty(dashArray))
            {
                // If ToSingles returns null, DashStyle stays unchanged; otherwise Custom makes the
                // pen use these dash lengths.
                DashArray = ToSingles(dashArray.Replace("$", ""));

                if (DashArray != null)
                {
                    DashStyle = DashStyle.Custom;
                }
            }

            //画笔类型
            if (lineCap.ToLower().StartsWith("round"))
            {
                // Caps match by a case-insensitive prefix test, so 'Round' gives round caps on
                // both ends. Any other value keeps the flat caps from the constructor.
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
        }
        #endregion
    }
}
