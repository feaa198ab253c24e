namespace ASP {
    using System;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Optimization;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;    
    
    #line 1 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
    
    #line default
    #line hidden
    
    #line 2 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
    
    #line default
    #line hidden
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/Print.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_Print_cshtml : System.Web.Mvc.WebViewPage<dynamic> {
        public _Areas_BasePlugin_Views_Facet_Print_cshtml() {
        }
        public override void Execute() {

            
            #line 1 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
            
            #line default
            #line hidden
WriteLiteral("<div");

WriteLiteral(" class=\"pz-print\"");

WriteLiteral(" pz-print");

WriteAttribute("fit-to-page", Tuple.Create(" fit-to-page=\"", 30), Tuple.Create("\"", 83)
            
            #line 1 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
, Tuple.Create(Tuple.Create("", 44), Tuple.Create<System.Object, System.Int32>(ViewBag.FitToPage.ToLowerInvariant()
            
            #line default
            #line hidden
, 44), false)
);

WriteLiteral(">\r\n    <pz-view");

WriteLiteral(" is-in-modal=\"true\"");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 118), Tuple.Create("\"", 158)
            
            #line 2 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
, Tuple.Create(Tuple.Create("", 135), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetViewKey
            
            #line default
            #line hidden
, 135), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 159), Tuple.Create("\"", 190)
            
            #line 2 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
, Tuple.Create(Tuple.Create("", 172), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 172), false)
);

WriteAttribute("facet-view-type", Tuple.Create(" facet-view-type=\"", 191), Tuple.Create("\"", 250)
            
            #line 2 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
, Tuple.Create(Tuple.Create("", 209), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetViewType.ToLowerInvariant()
            
            #line default
            #line hidden
, 209), false)
);

WriteAttribute("scope-key", Tuple.Create(" scope-key=\"", 251), Tuple.Create("\"", 280)
            
            #line 2 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
, Tuple.Create(Tuple.Create("", 263), Tuple.Create<System.Object, System.Int32>(ViewBag.ScopeKey
            
            #line default
            #line hidden
, 263), false)
);

WriteAttribute("render-mode", Tuple.Create(" render-mode=\"", 281), Tuple.Create("\"", 314)
            
            #line 2 "..\..\Areas\BasePlugin\Views\Facet\Print.cshtml"
, Tuple.Create(Tuple.Create("", 295), Tuple.Create<System.Object, System.Int32>(ViewBag.RenderMode
            
            #line default
            #line hidden
, 295), false)
);

WriteLiteral("></pz-view>\r\n</div>\r\n");

        }
    }
}
#pragma warning restore 1591
