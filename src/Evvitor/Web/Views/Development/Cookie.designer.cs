#pragma warning disable 1591

namespace Evvitor.Web.Views.Development
{
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Development/Cookie.cshtml")]
    public partial class Cookie : System.Web.Mvc.WebViewPage<dynamic>
    {
public Cookie()
        {
        }
        public override void Execute()
        {

            
            #line 2 "..\..\Views\Development\Cookie.cshtml"
  
    ViewBag.Title = "Cookie";




            
            #line default
            #line hidden


WriteLiteral("\r\n\r\n<script");

WriteLiteral(" type=\"text/javascript\"");

WriteLiteral(">\r\n    $(function () {\r\n        $.each($.cookie(), function () {\r\n            $(\"<l" +
"i>\" + this + \"</li>\").appendTo(\"#cookies\");\r\n        });\r\n        $(\"#doccookie\")" +
".text(document.cookie);\r\n    });\r\n</script>\r\n\r\n<h2>Cookie</h2>\r\n<ul");

WriteLiteral(" id=\"cookies\"");

WriteLiteral(">\r\n\r\n</ul>\r\n\r\n<p");

WriteLiteral(" id=\"doccookie\"");

WriteLiteral(">\r\n\r\n</p>");

        }
    }
}
#pragma warning restore 1591
