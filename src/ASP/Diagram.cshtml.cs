#pragma warning disable 1591

namespace ASP
{
    using System;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/Diagram.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_Diagram_cshtml : System.Web.Mvc.WebViewPage<dynamic>
    {
        public _Areas_BasePlugin_Views_Facet_Diagram_cshtml()
        {
        }
        public override void Execute()
        {

WriteLiteral("\r\n<div");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 208), Tuple.Create("\"", 275)
, Tuple.Create(Tuple.Create("", 218), Tuple.Create("init(\'", 218), true)
, 
#line 2 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 224), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
, 224), false)
, Tuple.Create(Tuple.Create("", 251), Tuple.Create("\',", 251), true)
, Tuple.Create(Tuple.Create(" ", 253), Tuple.Create("\'", 254), true)
, Tuple.Create(Tuple.Create("", 255), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 255), false)
, Tuple.Create(Tuple.Create("", 273), Tuple.Create("\')", 273), true)
);

WriteLiteral(">\r\n");

#line 3 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
     if (!ViewBag.HideToolbar)
    {

#line default
#line hidden

WriteLiteral("    <pz-toolbar");

WriteLiteral(" ng-if=\"!isInModal\"");

WriteLiteral(" filter=\"{{FacetViewTypeName}}\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 383), Tuple.Create("\"", 414)
, 
#line 4 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 396), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 396), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 415), Tuple.Create("\"", 459)
, 
#line 4 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 432), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 432), false)
);

WriteAttribute("facet-group-key", Tuple.Create(" facet-group-key=\"", 460), Tuple.Create("\"", 495)
, 
#line 4 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 478), Tuple.Create<System.Object, System.Int32>(ViewBag.GroupKey, 478), false)
);

WriteLiteral(">\r\n    </pz-toolbar>\r\n");

#line 5 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
    }

#line default
#line hidden

WriteLiteral("    <div");

WriteLiteral(" id=\"Viewport\"");

WriteLiteral(" data-ng-hide=\"viewAvailable == false\"");

WriteLiteral(" data-ng-show=\"viewAvailable == true\"");

WriteLiteral(" class=\" PZ-MainContent-Inner-Container PZ-MainContent-Scroll\"");

WriteLiteral(" pz-check-top>\r\n        <pz-diagram");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 719), Tuple.Create("\"", 765)
, 
#line 7 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 736), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 736), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 766), Tuple.Create("\"", 797)
, 
#line 7 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 779), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 779), false)
);

WriteLiteral("></pz-diagram>\r\n    </div>\r\n    <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loading");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 885), Tuple.Create("\"", 931)
, 
#line 9 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 902), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 902), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 932), Tuple.Create("\"", 963)
, 
#line 9 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
Tuple.Create(Tuple.Create("", 945), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 945), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");

#line 10 "..\..\Areas\BasePlugin\Views\Facet\Diagram.cshtml"
                                                         Write(System.Web.LocalizationHelpers.Localize("Loading"));

#line default
#line hidden

WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Loading-Icon\"");

WriteLiteral("></div></span></div>\r\n</div>");

        }
    }
}
#pragma warning restore 1591
