/*
 * Stores a point as two formula strings and evaluates them on demand. Raw text is cleaned on the
 * way in by trimming and removing $ signs and spaces. ToPointFArray and XF later evaluate the
 * strings with a SimpleFormulaParser bound to a default origin and size, and FromPointListString
 * pairs up a comma-separated list into points.
 */
namespace Evvitor.Base.Canvas.Utilities
{
    using System;
    using System.Drawing;

    [Serializable]
    internal class FormulaPoint
    {
        internal FormulaPoint(string xFormula, string yFormula)
        {
            X = xFormula;
            Y = yFormula;
        }

        internal string X { get; set; }

        internal string Y { get; set; }

        internal static FormulaPoint CreateFromRaw(string strRawX, string strRawY)
        {
            FormulaPoint rtn = new FormulaPoint(string.Empty, string.Empty);
            // A null raw string makes Transform throw, which TransformToX catches, so that
            // coordinate stays at the empty string it started with.
            rtn.TransformToX(strRawX);
            rtn.TransformToY(strRawY);
            return rtn;
        }

        internal static FormulaPoint[] FromPointListString(string pointFormulas)
        {
            string[] points = null;
            FormulaPoint[] rtnPoints = null;
            // Split always yields at least one item, so an empty string gives one item and a
            // zero-length result; 0,0,?W,?H gives two points, and a null list throws here.
            points = pointFormulas.Split(new char[] { Convert.ToChar(",") });

            if (points.Length != 0)
            {
                // Integer division sets the point count. An odd trailing item without a partner
                // is ignored.
                rtnPoints = new FormulaPoint[points.Length / 2];
                for (int i = 0; i + 1 < points.Length; i += 2)
                {
                    rtnPoints[(int)(i / 2)] = FormulaPoint.CreateFromRaw(points[i], points[i + 1]);
                }
            }

            return rtnPoints;
        }

        internal static PointF[] ToPointFArray(FormulaPoint[] points, float defaultOriginX, float defaultOriginY, float defaultWidth, float defaultHeight, float pixelScaling = 1f)
        {
            if (points == null)
            {
                return null;
            }

            PointF[] rtnPoints = new PointF[points.Length];
            // One parser serves all points, so ?X, ?Y, ?W and ?H refer to the same default box for
            // every point.
            SimpleFormulaParser p = new SimpleFormulaParser(defaultOriginX, defaultOriginY, defaultWidth, defaultHeight);
            float scaling;
            // A negative pixelScaling selects Inch.MM_TO_INCH_ZOOM_DIVISOR as the multiplier: ?W/2
            // with width 100 gives 50 at the default scaling, or 13250 with pixelScaling -1.
            if (pixelScaling < 0)
            {
                scaling = Inch.MM_TO_INCH_ZOOM_DIVISOR;
            }
            else
            {
                scaling = pixelScaling;
            }

            for (int i = 0; i < points.Length; i++)
            {
                rtnPoints[i].X = p.Parse(points[i].X) * scaling;
                rtnPoints[i].Y = p.Parse(points[i].Y) * scaling;
            }

            return rtnPoints;
        }

        internal bool TransformToX(string rawFormula)
        {
            try
            {
                this.X = Transform(rawFormula);
                return true;
            }
            catch
            {
                // On failure X keeps its previous value; the bool tells the caller whether it
                // changed.
                return false;
            }
        }

        internal bool TransformToY(string rawFormula)
        {
            try
            {
                this.Y = Transform(rawFormula);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal float XF(float defaultOriginX, float defaultOriginY, float defaultWidth, float defaultHeight)
        {
            SimpleFormulaParser p = new SimpleFormulaParser(defaultOriginX, defaultOriginY, defaultWidth, defaultHeight);
            return p.Parse(X);
        }

        // Private Methods (1) 

        private string Transform(string rawFormula)
        {
            // Trim removes only leading and trailing whitespace; inside the string only ordinary
            // spaces and $ are removed, so " $?W + 2 " becomes ?W+2.
            return rawFormula.Trim().Replace("$", string.Empty).Replace(" ", string.Empty);
        }
    }
}
