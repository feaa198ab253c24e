using System.Web;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// HTML encoding for attribute values written into the SVG output.
    /// </summary>
    public static class SimpleHttpUtility
    {
        public static string HtmlAttributeEncode(string value)
        {
            return HttpUtility.HtmlAttributeEncode(value);
        }
    }
}
