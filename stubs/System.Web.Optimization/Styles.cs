// Stands in for Styles of System.Web.Optimization (Microsoft.AspNet.Web.Optimization, not served; the views import
// the namespace): renders one style sheet link per path, as the library does with bundling off.
using System.Linq;
using System.Web;

namespace System.Web.Optimization
{
    public static class Styles
    {
        public static IHtmlString Render(params string[] paths)
        {
            return new HtmlString(string.Join("\r\n", paths.Select(p => "<link href=\"" + HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute(p)) + "\" rel=\"stylesheet\"/>")));
        }
    }
}
