#pragma warning disable 1591

namespace ASP
{
    using System;
    
    #line hidden
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/Breadcrumb.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_Breadcrumb_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetView>
    {
        public _Areas_BasePlugin_Views_Facet_Breadcrumb_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Facet-Container\"");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 111), Tuple.Create("\"", 178)
            
            #line 5 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create("", 121), Tuple.Create("init(\'", 121), true)
            
            #line 5 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create("", 127), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 127), false)
, Tuple.Create(Tuple.Create("", 154), Tuple.Create("\',", 154), true)
, Tuple.Create(Tuple.Create(" ", 156), Tuple.Create("\'", 157), true)
            
            #line 5 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create("", 158), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 158), false)
, Tuple.Create(Tuple.Create("", 176), Tuple.Create("\')", 176), true)
);

WriteLiteral(">\r\n    <div");

WriteAttribute("class", Tuple.Create(" class=\"", 190), Tuple.Create("\"", 311)
, Tuple.Create(Tuple.Create("", 198), Tuple.Create("PZ-MainContent-Inner-Container", 198), true)
, Tuple.Create(Tuple.Create(" ", 228), Tuple.Create("PZ-MainContent-NoScroll", 229), true)
            
            #line 6 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create(" ", 252), Tuple.Create<System.Object, System.Int32>((Model.HideToolbar ? " PZ-MainContent-HideToolbar" : "")
            
            #line default
            #line hidden
, 253), false)
);

WriteLiteral(">\r\n        <span");

WriteLiteral(" class=\"PZ-Breadcrumb-PlaceHolder\"");

WriteLiteral(" style=\"font-size: 40px; background-color: red\"");

WriteLiteral(">Ich werde eine Breadcrumb</span>\r\n        <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loaded");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 506), Tuple.Create("\"", 552)
            
            #line 8 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create("", 523), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 523), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 553), Tuple.Create("\"", 584)
            
            #line 8 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create("", 566), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 566), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");

            
            #line 8 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
                                                                                                      Write(System.Web.LocalizationHelpers.Localize("ViewNotAvailable"));

            
            #line default
            #line hidden

WriteLiteral("</span></div>\r\n        <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loading");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 747), Tuple.Create("\"", 793)
            
            #line 9 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create("", 764), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 764), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 794), Tuple.Create("\"", 825)
            
            #line 9 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
, Tuple.Create(Tuple.Create("", 807), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 807), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");

            
            #line 9 "..\..\Areas\BasePlugin\Views\Facet\Breadcrumb.cshtml"
                                                                                                Write(System.Web.LocalizationHelpers.Localize("Loading"));

            
            #line default
            #line hidden

WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Loading-Icon\"");

WriteLiteral("></div></span></div>\r\n        <div");

WriteLiteral(" ng-if=\"viewAvailable == true && !isInfiniteScrollEnabled\"");

WriteLiteral(" class=\"PZ-Grid pz-disable-alternating-row-style\"");

WriteLiteral(" id=\"pzGrid\"");

WriteLiteral(" ui-grid=\"gridOptions\"");

WriteLiteral(" pz-check-top ui-grid-edit ui-grid-row-edit ui-grid-resize-columns ui-grid-selection" +
" ui-grid-save-state ui-grid-clear-filter ui-grid-auto-resize ui-grid-infinite-scr" +
"oll ui-grid-pagination></div>\r\n        <div");

WriteLiteral(" ng-if=\"viewAvailable == true && isInfiniteScrollEnabled\"");

WriteLiteral(" class=\"PZ-Grid pz-disable-alternating-row-style\"");

WriteLiteral(" id=\"pzGrid\"");

WriteLiteral(" ui-grid=\"gridOptions\"");

WriteLiteral(" pz-check-top ui-grid-edit ui-grid-row-edit ui-grid-resize-columns ui-grid-selection" +
" ui-grid-save-state ui-grid-clear-filter ui-grid-auto-resize ui-grid-infinite-scr" +
"oll></div>\r\n    </div>\r\n</div>");

        }
    }
}
#pragma warning restore 1591
