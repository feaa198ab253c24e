/*
 * Turns a format name into a new ICanvas instance and reports whether a name is one it recognizes.
 * The name is matched without regard to case. A null name throws in both methods because each
 * calls ToUpper on it. CreateCanvas gives a PNG bitmap canvas for names it does not recognize, so
 * callers that must reject unknown formats check IsKnownFormat first.
 */
using System;
using System.Linq;
using System.Text;

using Evvitor.Base.Canvas.BitmapCanvas;
using Evvitor.Base.Canvas.JsonCanvas;
using Evvitor.Base.Canvas.MxGraphCanvas;
using Evvitor.Base.Canvas.SvgCanvas;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Canvas
{
    public static class CanvasFactory
    {
       #region Public Constants

        public const String EmfFormatString = "EMF";
        public const String JsonFormatString = "JSON";
        public const String MxGraphFormatString = "MXG";
        public const String MxGraphStencilFormatString = "MXS";
        public const String PngFormatString = "PNG";
        public const String SvgFormatString = "SVG";

        #endregion

        #region Public Methods

        public static ICanvas CreateCanvas(String format)
        {
            // Uppercasing lets "svg" or "Svg" match SvgFormatString. The bool passed to
            // BitmapCanvas separates EMF (true) from PNG (false), and the bool passed to
            // MxGraphCanvas separates MXS (true) from MXG (false).
            switch (format.ToUpper())
            {
                case EmfFormatString:
                    return new BitmapCanvas.BitmapCanvas(true);

                case PngFormatString:
                   return new BitmapCanvas.BitmapCanvas(false);

                case SvgFormatString:
                    return new SvgCanvas.SvgCanvas(Encoding.UTF8);

                case MxGraphFormatString:
                    return new MxGraphCanvas.MxGraphCanvas(false);

                case MxGraphStencilFormatString:
                    return new MxGraphCanvas.MxGraphCanvas(true);

                case JsonFormatString:
                    return new JsonCanvas.JsonCanvas();

                // An unrecognized name, or an empty string, gives the same canvas as "PNG", so a
                // misspelled format is not reported here.
                default:
                    return new BitmapCanvas.BitmapCanvas(false);
            }
        }

        /// <summary>
        /// The uppercased input is compared with the same constants used as case labels in
        /// CreateCanvas.
        /// </summary>
        public static Boolean IsKnownFormat(String format)
        {
            // This list holds every format name for which CreateCanvas builds a dedicated canvas.
            return new[]
            {
                PngFormatString, EmfFormatString, SvgFormatString, MxGraphFormatString, MxGraphStencilFormatString,
                JsonFormatString
            }.Contains(format.ToUpper());
        }

        #endregion
    }
}
