/*
 * Parses a path element. The d attribute is cut into one string per drawing command, and the style
 * attribute is split into fill and stroke settings stored in the AreaShapeElementBase fields and
 * the pen properties. The constructor runs ParseDefinition after the base constructor has set the
 * fill defaults, so absent style keys keep those defaults. The fill type decides how much is read:
 * the second color, method, angle and center are parsed only for fills that are not SOLID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Canvas.Utilities;
using System.Drawing.Drawing2D;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>表示一个路径定义的图形元素(比如：弧、折线、贝塞尔曲线)</summary>
    internal abstract class PathShapeElementBase : AreaShapeElementBase
    {
        /// <summary>
        /// Holds one entry per path command, each starting with its command letter, such as 'M0 0',
        /// 'L10 10' and 'Z'. GeneratePartialPath fills it.
        /// </summary>
        protected List<string> _partialPaths;

        /// <summary>启用默认构造函数</summary>
        /// <param name="canvas">canvas </param>
        /// <param name="geometryDefinition">几何数据定义串</param>
        /// <param name="positionX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="positionY">元素在背景板中的Y轴逻辑坐标</param>
        /// <param name="tailX">元素在背景板中的X轴逻辑坐标</param>
        /// <param name="tailY">元素在背景板中的Y轴逻辑坐标</param>
        public PathShapeElementBase(CanvasBase canvas, string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
           : base(canvas, geometryDefinition, positionX, positionY, tailX, tailY)
        {
            // Runs after AreaShapeElementBase has set the solid-fill defaults, which the style
            // parse overwrites key by key.
            ParseDefinition(geometryDefinition);
        }

        #region 解析方法

        /// <summary>解析给定的源，并初始化各个实例数据</summary>
        /// <param name="geometryDefinion">几何数据定义串</param>
        internal override void ParseDefinition(string geometryDefinion)
        {         
             #region 解析几何路径
            // 解析几何路径
            string pathD = Substring(geometryDefinion, "d=", '\"', '\"');
            // Segmenting happens before the style is read and depends only on the d text.
            GeneratePartialPath(pathD);
            #endregion

             #region 解析样式段。
            // An absent style, or one made of ';' alone, is treated as empty, so every key below
            // stays unset.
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
                // Keys match by a prefix that includes the colon, and values lose every '$'. When
                // a key appears twice, the later entry wins.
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
            // Unlike stroke-opacity below, a malformed fill-opacity is not caught, so float.Parse
            // throws out of the constructor.
            if (!string.IsNullOrEmpty(fillPOpacityString))
            {
                this._predefinedBrushOpacity = float.Parse(fillPOpacityString, System.Globalization.CultureInfo.InvariantCulture);
            }

            //填充类型
            if (!string.IsNullOrEmpty(fillTypeString))
            {
                // Without a fill-type key, _fillType keeps the constructor's SOLID.
                ParseFillType(fillTypeString, out this._fillType);
            }
            // For SOLID fills, the method, angle, second color and center keep the constructor
            // defaults, and the center stays null.
            if (this._fillType != FillType.SOLID) //缺省为实心填充
            {
                //渐变填充方法
                ParseFillMethod(fillMethodString, out this._fillMethod);

                //渐变角度
                ParseFillAngel(fillAngleString, out this._fillAngle);

                //画刷颜色2
                ParseBrushColor(fillSColorString, out this._predefinedBrushColorIndex2, out this._explicitPredefinedBrushColor2);
                //填充颜色2不透明度
                this._predefinedBrushOpacity2 = 1.0f;
                if (!string.IsNullOrEmpty(fillSOpacityString))
                {
                    this._predefinedBrushOpacity2 = float.Parse(fillSOpacityString, System.Globalization.CultureInfo.InvariantCulture);
                }

                //光源坐标
                if (!string.IsNullOrEmpty(fillCxString) && !string.IsNullOrEmpty(fillCyString))
                {
                    // The center is set only when both fill-cx and fill-cy are given. With only
                    // one of them it stays null, so GetBrush uses its default center.
                    this._fillCenterPoint = FormulaPoint.CreateFromRaw(fillCxString, fillCyString);
                }
            }
            // This runs for every fill type, so the second opacity becomes 1.0 or the
            // fill-opacity2 value even for SOLID fills. A malformed value throws here as well.
            this._predefinedBrushOpacity2 = 1.0f;
            if (!string.IsNullOrEmpty(fillSOpacityString))
            {
                this._predefinedBrushOpacity2 = float.Parse(fillSOpacityString, System.Globalization.CultureInfo.InvariantCulture);
            }

            //画笔颜色
            ParsePenColor(penColorString);

            //画笔不透明度,取值0～1
            PenOpacity = 1.0f;//此赋值很重要，默认为不透明。
            if (!string.IsNullOrEmpty(penOpacityString))
            {
                try
                {
                    // A malformed stroke-opacity is swallowed and leaves the opaque 1.0 set above.
                    PenOpacity = float.Parse(penOpacityString, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }

            //画笔宽度
            ParsePenWidth(penWidthString);

            //获取虚线样式
            if (!string.IsNullOrEmpty(dashArray))
            {
                // A non-null result from ToSingles switches the pen to a custom dash pattern; a
                // null result leaves the dash style unchanged.
                DashArray = ToSingles(dashArray.Replace("$", ""));

                if (DashArray != null)
                {
                    DashStyle = DashStyle.Custom;
                }
            }

            //画笔类型
            if (lineCap.ToLower().StartsWith("round"))
            {
                // Cap names match by a case-insensitive prefix; any other value keeps the caps
                // already set.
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
            #endregion
        }
        #endregion


        #region 生成有效的局部路径
        /// <summary>
        /// Splits the path text at command letters. For 'M0 0L10 10Z', the 'M' at index 0 starts
        /// the buffer, 'L' flushes 'M0 0', and 'Z' flushes 'L10 10' and is added as its own entry,
        /// which gives three entries. A command letter right after '?', as in ?H, stays inside the
        /// current segment, so formula variables are not split.
        /// </summary>
        private void GeneratePartialPath(String pathD)
        {
            _partialPaths = new List<string>();
            string buffer = string.Empty;
            int cnt = 0;
            foreach (char ch in pathD)
            {
                // cnt tracks the index of ch in pathD for the '?' lookback, which is why the Z
                // branch also increments it before continue.
                if ("MLHVCSQTAZmlhvcsqtaz".Contains(ch) && cnt > 0 && pathD[cnt - 1] != '?')
                {
                    if (!string.IsNullOrEmpty(buffer))
                    {
                        _partialPaths.Add(buffer);
                    }
                    buffer = ch.ToString();

                    // Z takes no arguments, so it is stored at once and the buffer restarts empty.
                    // Characters between a Z and the next command form their own entry, such as
                    // the space in 'Z M0 0'.
                    if ("Zz".Contains(ch))
                    {
                        _partialPaths.Add(buffer);
                        ++cnt;
                        buffer = string.Empty;
                        continue;
                    }
                }
                else
                {
                    buffer += ch.ToString();
                }
                ++cnt;
            }
            // The leftover buffer holds the final segment, which has not been added yet.
            if (buffer.Length > 0)
            {
                _partialPaths.Add(buffer);
            }
        }
        #endregion
    }
}
