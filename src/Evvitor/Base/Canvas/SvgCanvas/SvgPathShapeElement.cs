/*
 * Builds an SVG path element from the element's stored partial paths and writes it to the canvas's
 * text writer. Each partial path is a command letter followed by comma- or space-separated values,
 * which are paired into FormulaPoints and resolved to pixels against the box. Supported commands
 * that have the right value count are appended to the path data. Pen colour, pen width and fill
 * colour are then taken either from the explicit values or from the supplied triples. A style
 * attribute is added only when there is something to fill or stroke.
 */
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Evvitor.Base.Canvas.SvgCanvas
{
  internal class SvgPathShapeElement : PathShapeElementBase
  {
    #region Fields
    private SvgCanvas _svgCanvas;
    #endregion
    #region C'tor
    public SvgPathShapeElement(SvgCanvas canvas, string geometryDefinition, float originX, float originY, float tailX, float tailY)
      : base(canvas, geometryDefinition, originX, originY, tailX, tailY)
    {
      _svgCanvas = canvas;
    }
    #endregion
    #region Method
    internal override void Draw(RectangleF shapeDimension, BrushInfoTriple brushInfoTriple, PenInfoTriple penInfoTriple, bool isShadow, TypedSymbol parentSymbol)
    {
      TextWriter tw = _svgCanvas.SvgStreamWriter;
      float scaleForPixel = GraphicUtility.ToPixel(_svgCanvas.Scaling);

      float unscaledOriginX, unscaledOriginY, unscaledTailX, unscaledTailY;

      // The four values handed to ToPointFArray are the origin and tail corners when no box is
      // given, and otherwise the box's position and size.
      if(shapeDimension == RectangleF.Empty)
      {
        unscaledOriginX = OriginX;
        unscaledOriginY = OriginY;
        unscaledTailX = TailX;
        unscaledTailY = TailY;
      }
      else
      {
        unscaledOriginX = shapeDimension.X;
        unscaledOriginY = shapeDimension.Y;
        unscaledTailX = shapeDimension.Width;
        unscaledTailY = shapeDimension.Height;
      }

      string d = "";
      foreach(string pp in _partialPaths)
      {
        char type = pp[0];
        // Splitting on both separators and dropping empty pieces makes "10, 20" and "10 20" parse
        // to the same two values.
        string[] vstr = pp.Substring(1).Split(new char[] { ',', ' ' }).Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
        // Values are paired two by two, and an odd count leaves a last point whose second value is
        // empty; only that case sets oneValue. E.g. "H 5" gives one point with oneValue true,
        // while "L 5 7" gives one point with oneValue false.
        FormulaPoint[] vfp = new FormulaPoint[(vstr.Count() + 1) / 2];
        bool oneValue = false;
        for(int i = 0; i < vstr.Count(); i += 2)
        {
          if(vstr.Count() == (i + 1))
          {
            vfp[i / 2] = new FormulaPoint(vstr[i], string.Empty);
            oneValue = true;
          }
          else
            vfp[i / 2] = new FormulaPoint(vstr[i], vstr[i + 1]);
        }
        PointF[] pts = FormulaPoint.ToPointFArray(vfp, unscaledOriginX, unscaledOriginY, unscaledTailX, unscaledTailY, scaleForPixel);

        // A command whose value count doesn't match is skipped silently, as is any unknown letter;
        // Z needs no values.
        switch(type)
        {
          case 'C': // cubic Bézier curveto
            if(!oneValue && pts.Count() == 3)
              d += "C" + pts[0].X.ToString(CultureInfo.InvariantCulture) + "," + pts[0].Y.ToString(CultureInfo.InvariantCulture)
                   + " " + pts[1].X.ToString(CultureInfo.InvariantCulture) + "," + pts[1].Y.ToString(CultureInfo.InvariantCulture)
                   + " " + pts[2].X.ToString(CultureInfo.InvariantCulture) + "," + pts[2].Y.ToString(CultureInfo.InvariantCulture);
            break;
          case 'H': // horizontal lineto
            if(oneValue)
              d += "H" + pts[0].X.ToString(CultureInfo.InvariantCulture);
            break;
          case 'L': // lineto
            if(!oneValue)
              d += "L" + pts[0].X.ToString(CultureInfo.InvariantCulture) + "," + pts[0].Y.ToString(CultureInfo.InvariantCulture);
            break;
          case 'M':
            if(!oneValue)
              d += "M" + pts[0].X.ToString(CultureInfo.InvariantCulture) + "," + pts[0].Y.ToString(CultureInfo.InvariantCulture);
            break;
          case 'S': // shorthand/smooth curveto
            if(!oneValue && pts.Count() == 2)
              d += "S" + pts[0].X.ToString(CultureInfo.InvariantCulture) + "," + pts[0].Y.ToString(CultureInfo.InvariantCulture)
                   + " " + pts[1].X.ToString(CultureInfo.InvariantCulture) + "," + pts[1].Y.ToString(CultureInfo.InvariantCulture);
            break;
          case 'V':
            // The lone value sits in a point's first slot, so V also reads X.
            if(oneValue)
              d += "V" + pts[0].X.ToString(CultureInfo.InvariantCulture);
            break;
          case 'Z':
            d += "Z";
            break;
        }
      }

      // Starts from the explicit pen and brush values. An index of COLOR_1..3 or WIDTH_1..3
      // replaces a value with entry 0..2 of the matching triple, and any other index leaves the
      // explicit value.
      Color hcolor = PenColor;
      float hwidth = PenWidth;
      Color fcolor = _explicitPredefinedBrushColor;

      switch(PenColorIndex)
      {
        case StandardColorIndex.COLOR_1:
          hcolor = penInfoTriple[0].Color;
          break;
        case StandardColorIndex.COLOR_2:
          hcolor = penInfoTriple[1].Color;
          break;
        case StandardColorIndex.COLOR_3:
          hcolor = penInfoTriple[2].Color;
          break;
      }

      switch(PenWidthIndex)
      {
        case StandardWidthIndex.WIDTH_1:
          hwidth = penInfoTriple[0].Width;
          break;
        case StandardWidthIndex.WIDTH_2:
          hwidth = penInfoTriple[1].Width;
          break;
        case StandardWidthIndex.WIDTH_3:
          hwidth = penInfoTriple[2].Width;
          break;
      }

      switch(_predefinedBrushColorIndex)
      {
        case StandardColorIndex.COLOR_1:
          fcolor = brushInfoTriple[0].Color;
          break;
        case StandardColorIndex.COLOR_2:
          fcolor = brushInfoTriple[1].Color;
          break;
        case StandardColorIndex.COLOR_3:
          fcolor = brushInfoTriple[2].Color;
          break;
      }

      string svg = "<path d=\"" + d + "\"";
      // With no fill colour and no visible stroke, the path is written without a style attribute.
      if(fcolor != Color.Empty || (hcolor != Color.Empty && hwidth > 0))
      {
        svg += " style=\"";
        // Masking with 0xFFFFFF drops the alpha byte and X6 pads to six hex digits, so ARGB
        // 0x800000FF becomes #0000FF; opacity is always written as 1.
        if(fcolor != Color.Empty)
          svg = svg + "fill:" + string.Format("#{0:X6}", fcolor.ToArgb() & 0xFFFFFF) + ";fill-opacity:1;";
        if(hcolor != Color.Empty && hwidth > 0)
        {
          float gfcScaledPenWidth = GraphicUtility.ToPixel(hwidth, GraphicUtility.RoundingType.UpToMax2Decimals);
          // A positive width that rounds to zero pixels is kept at one pixel. The 0.## format
          // writes at most two decimals, e.g. 1.5px or 2px.
          if (gfcScaledPenWidth == 0 && hwidth > 0)
            gfcScaledPenWidth = 1;

          svg += "stroke:" + string.Format("#{0:X6}", hcolor.ToArgb() & 0xFFFFFF) + ";stroke-width:" + string.Format(CultureInfo.InvariantCulture, "{0:0.##}px",gfcScaledPenWidth)
               + ";stroke-opacity:1";
        }
        svg += ";shape-rendering: auto\"";
      }
      svg += "/>";
      tw.WriteLine(svg);

    }
    #endregion
  }
}
