// Stands in for Scripts of System.Web.Optimization (Microsoft.AspNet.Web.Optimization, not served; the views import
// the namespace): renders one script tag per path, as the library does with bundling off.
using System.Linq;
using System.Web;

namespace System.Web.Optimization
{
    public static class Scripts
    {
        public static IHtmlString Render(params string[] paths)
        {
            return new HtmlString(string.Join("\r\n", paths.Select(p => "<script src=\"" + HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute(p)) + "\"></script>")));
        }
    }
}
