#pragma warning disable 1591

namespace Evvitor.Web.Views.Home
{
    using Evvitor.Web.Models;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Home/SplashScreen.cshtml")]
    public partial class SplashScreen : System.Web.Mvc.WebViewPage<dynamic>
    {
public SplashScreen()
        {
        }
        public override void Execute()
        {
WriteLiteral("<div");

WriteLiteral(" class=\"PZ-SplashScreen\"");

WriteLiteral(">\r\n</div>");

        }
    }
}
#pragma warning restore 1591
