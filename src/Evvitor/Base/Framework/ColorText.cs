using System.Drawing;
using System.Globalization;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Colours as HTML text for the configuration XML of pens and brushes: named colours by name,
    /// opaque ones as "#RRGGBB", translucent ones as "#AARRGGBB".
    /// </summary>
    internal static class ColorText
    {
        public static string ToHtml(Color color)
        {
            if (color.IsEmpty)
            {
                return null;
            }
            if (color.IsNamedColor || color.A == 255)
            {
                return ColorTranslator.ToHtml(color);
            }

            return "#" + color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
        }

        public static Color FromHtml(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Color.Empty;
            }

            text = text.Trim();
            if (text.Length == 9 && text[0] == '#'
                && int.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
            {
                return Color.FromArgb(argb);
            }

            return ColorTranslator.FromHtml(text);
        }
    }
}
