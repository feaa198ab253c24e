using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Ajax;
using System.Web.Mvc.Html;
using System.Web.Routing;
using System.Web.WebPages;

#pragma warning disable 1591

namespace ASP
{
    // Areas/BasePlugin/Views/Facet/Report.cshtml
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/Report.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_Report_cshtml : System.Web.Mvc.WebViewPage<object>
    {


        #line hidden
        public _Areas_BasePlugin_Views_Facet_Report_cshtml()
        {
        }
        public override void Execute()
        {

WriteLiteral("\r\n<div");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 208), Tuple.Create("\"", 275)
, Tuple.Create(Tuple.Create("", 218), Tuple.Create("init(\'", 218), true)
            
            #line 3 "..\..\Areas\BasePlugin\Views\Facet\Report.cshtml"
, Tuple.Create(Tuple.Create("", 224), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 224), false)
, Tuple.Create(Tuple.Create("", 251), Tuple.Create("\',", 251), true)
, Tuple.Create(Tuple.Create(" ", 253), Tuple.Create("\'", 254), true)
            
            #line 3 "..\..\Areas\BasePlugin\Views\Facet\Report.cshtml"
, Tuple.Create(Tuple.Create("", 255), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 255), false)
, Tuple.Create(Tuple.Create("", 273), Tuple.Create("\')", 273), true)
);

WriteLiteral(">\r\n    <pz-toolbar");

WriteLiteral(" ng-if=\"!isInModal\"");

WriteLiteral(" filter=\"{{FacetViewTypeName}}\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 344), Tuple.Create("\"", 375)
            
            #line 4 "..\..\Areas\BasePlugin\Views\Facet\Report.cshtml"
, Tuple.Create(Tuple.Create("", 357), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 357), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 376), Tuple.Create("\"", 420)
            
            #line 4 "..\..\Areas\BasePlugin\Views\Facet\Report.cshtml"
, Tuple.Create(Tuple.Create("", 393), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 393), false)
);

WriteLiteral(">\r\n    </pz-toolbar>\r\n\r\n    ");

WriteLiteral("\r\n    <div");

WriteLiteral(" id=\"Viewport\"");

WriteLiteral(" data-ng-hide=\"viewAvailable == false\"");

WriteLiteral(" data-ng-show=\"viewAvailable == true\"");

WriteLiteral(" class=\" PZ-MainContent-Inner-Container PZ-MainContent-Scroll\"");

WriteLiteral(" pz-check-top>\r\n        <pz-report");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 1141), Tuple.Create("\"", 1187)
            
            #line 8 "..\..\Areas\BasePlugin\Views\Facet\Report.cshtml"
, Tuple.Create(Tuple.Create("", 1158), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 1158), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 1188), Tuple.Create("\"", 1219)
            
            #line 8 "..\..\Areas\BasePlugin\Views\Facet\Report.cshtml"
, Tuple.Create(Tuple.Create("", 1201), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 1201), false)
);

WriteLiteral("></pz-report>\r\n    </div>\r\n</div>\r\n");

        }
    }
}
#pragma warning restore 1591
