/*
 * Graphic request options: output format, optional vertical orientation, layout type and one
 * language id.
 */
namespace Evvitor.Web.Models
{
    public class GraphicQueryParemeters
    {
        public string Format { get; set; }

        public bool? IsVertical { get; set; }

        public string LayoutType { get; set; }

        public int Lcid { get; set; }
    }
}
