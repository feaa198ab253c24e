#pragma warning disable 1591

namespace Evvitor.Web.Views.Home
{
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Home/ViewWithLayout.cshtml")]
    public partial class ViewWithLayout : System.Web.Mvc.WebViewPage<dynamic>
    {
public ViewWithLayout()
        {
        }
        public override void Execute()
        {

            
            #line 2 "..\..\Views\Home\ViewWithLayout.cshtml"
  
    ViewBag.Title = "ViewWithLayout";
    Layout = "MASTER_LAYOUT.CSHTML";



            
            #line default
            #line hidden


WriteLiteral("\r\n\r\n<h2>ViewWithLayout</h2>\r\n");

        }
    }
}
#pragma warning restore 1591
