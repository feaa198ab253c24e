/*
 * Generates fixed CSS for a grid of tiles, with one class for every width and height from one to
 * eight tile units, plus a negative left margin for the zone container equal to one tile margin.
 */
using Evvitor.Base.WebUtilities;
using Evvitor.Base.Framework.Services;
using System.Text;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class MetroStyleCssGenerator : Evvitor.Web.Interfaces.ICssGenerator
    {
        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
            get { return "Metro Style CSS Generator"; }
        }

        private int Margin
        {
            get { return 5; }
        }

        private int Padding
        {
            get { return 0; }
        }

        private int SizeInPixel
        {
            get { return 150; }
        }

        public string GetCss(StorageContext context, LegacyProperties properties)
        {
            StringBuilder css = new StringBuilder();

            for (int i = 1; i <= 8; i++)
            {
                for (int j = 1; j <= 8; j++)
                {
                    // A span of n tiles is n times 150px plus the 10px gaps between them, since
                    // each tile has a margin on both sides: metro-2x3 gets width 2*150+1*10 =
                    // 310px and height 3*150+2*10 = 470px. Padding is 0, so its term adds nothing.
                    css.AppendFormat(".metro-{0}x{1} {2} width: {3}px; height: {4}px; float:left; padding: {5}px; margin: {6}px; {7}",
                        i,
                        j,
                        "{",
                        (i * SizeInPixel) + ((i - 1) * Margin * 2) + ((i - 1) * Padding * 2),
                        (j * SizeInPixel) + ((j - 1) * Margin * 2) + ((j - 1) * Padding * 2),
                        Padding,
                        Margin,
                        "}");
                }
            }

            css.AppendFormat(".Home-Zones {0} margin-left: {1}px; {2}", "{", Margin * -1, "}");

            return css.ToString();
        }
    }
}
