#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.IO;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/OverviewPage.cshtml")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    public class _Areas_BasePlugin_Views_Facet_OverviewPage_cshtml : System.Web.Mvc.WebViewPage<object>
    {
        #line hidden
        public _Areas_BasePlugin_Views_Facet_OverviewPage_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Facet-Container pz-overview-page-container\"");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 58), Tuple.Create("\"", 125)
, Tuple.Create(Tuple.Create("", 68), Tuple.Create("init(\'", 68), true)
, 
#line 1 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
      Tuple.Create(Tuple.Create("", 74), Tuple.Create(
#line 1 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
                        ViewBag.ViewDefinitionName
        ,74), false)

, Tuple.Create(Tuple.Create("", 101), Tuple.Create("\',", 101), true)
, Tuple.Create(Tuple.Create(" ", 103), Tuple.Create("\'", 104), true)
, 
#line 2 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
        Tuple.Create(Tuple.Create("", 105), Tuple.Create(
#line 2 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
                             ViewBag.FacetName
        ,105), false)

, Tuple.Create(Tuple.Create("", 123), Tuple.Create("\')", 123), true)
);

WriteLiteral(">\r\n    <pz-overview-page");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 150), Tuple.Create("\"", 181)
, Tuple.Create(Tuple.Create("", 163), Tuple.Create(
#line 3 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
                          ViewBag.FacetName
, 163), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 182), Tuple.Create("\"", 226)
, Tuple.Create(Tuple.Create("", 199), Tuple.Create(
#line 3 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
                                                                 ViewBag.ViewDefinitionName
, 199), false)
);

WriteLiteral("></pz-overview-page>\r\n    <pz-embedded-page");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 270), Tuple.Create("\"", 301)
, Tuple.Create(Tuple.Create("", 283), Tuple.Create(
#line 4 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
                            ViewBag.FacetName
, 283), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 302), Tuple.Create("\"", 346)
, Tuple.Create(Tuple.Create("", 319), Tuple.Create(
#line 4 "..\..\Areas\BasePlugin\Views\Facet\OverviewPage.cshtml"
                                                                     ViewBag.ViewDefinitionName
, 319), false)
);

#line default
#line hidden
WriteLiteral("></pz-embedded-page>\r\n</div>");

        }
    }
}
#pragma warning restore 1591
