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
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Home/TestStorageState.cshtml")]
    public partial class TestStorageState : System.Web.Mvc.WebViewPage<StorageState>
    {
public TestStorageState()
        {
        }
        public override void Execute()
        {

            
            #line 2 "..\..\Views\Home\TestStorageState.cshtml"
  
    ViewBag.Title = "TestStorageState";




            
            #line default
            #line hidden


WriteLiteral("\r\n\r\n<h2>TestStorageState</h2>\r\n<p>\r\n    <b>Storage is valid?:</b> ");

            
            #line 11 "..\..\Views\Home\TestStorageState.cshtml"
        Write(Model.IsValid ? "Yes" : "No");

            
            #line default
            #line hidden
WriteLiteral("\r\n</p>\r\n<h3>Diagrams in storage:</h3>\r\n<ul>\r\n");

            
            #line 14 "..\..\Views\Home\TestStorageState.cshtml"
    
            
            #line default
            #line hidden
            
            #line 14 "..\..\Views\Home\TestStorageState.cshtml"
     foreach (DiagramInfo item in Model.DiagramInfos)
    {

            
            #line default
            #line hidden
WriteLiteral("        <li><span>");

            
            #line 16 "..\..\Views\Home\TestStorageState.cshtml"
             Write(item.DisplayName);

            
            #line default
            #line hidden
WriteLiteral("</span><span>");

            
            #line 16 "..\..\Views\Home\TestStorageState.cshtml"
                                    Write(item.Creator);

            
            #line default
            #line hidden
WriteLiteral("</span></li>\r\n");

            
            #line 17 "..\..\Views\Home\TestStorageState.cshtml"
    }

            
            #line default
            #line hidden
WriteLiteral("</ul>");

        }
    }
}
#pragma warning restore 1591
