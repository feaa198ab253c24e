/*
 * Exposes a read-only raw HTML string that the constructor fills in.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class PaletteModel
    {
        public PaletteModel()
        {
            HtmlRawData = "foo";
        }

        public string HtmlRawData { get; private set; }
    }
}
