#pragma warning disable 1591

namespace Evvitor.Web.Views.Development
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Development/Index.cshtml")]
    public partial class Index : System.Web.Mvc.WebViewPage<dynamic>
    {
public Index()
        {
        }
        public override void Execute()
        {

            
            #line 2 "..\..\Views\Development\Index.cshtml"
  
    ViewBag.Title = "Index";




            
            #line default
            #line hidden


WriteLiteral("\r\n\r\n<h2>Index</h2>\r\n\r\n<ul>\r\n    <li>\r\n");

WriteLiteral("        ");

            
            #line 13 "..\..\Views\Development\Index.cshtml"
   Write(Html.RouteLink("List of all diagrams", "Default", new { action = "DiagramList"}));

            
            #line default
            #line hidden
WriteLiteral("\r\n    </li>\r\n    <li>\r\n");

WriteLiteral("        ");

            
            #line 16 "..\..\Views\Development\Index.cshtml"
   Write(Html.RouteLink("List of all registered services", "Default", new { action = "Services" }));

            
            #line default
            #line hidden
WriteLiteral("\r\n    </li>\r\n    <li>\r\n");

WriteLiteral("        ");

            
            #line 19 "..\..\Views\Development\Index.cshtml"
   Write(Html.RouteLink("List of all registered menu items", "Default", new { action = "MenuItems" }));

            
            #line default
            #line hidden
WriteLiteral("\r\n    </li>\r\n</ul>");

        }
    }
}
#pragma warning restore 1591
