namespace ASP
{
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using System;
    using System.Linq;
    using System.Web.Helpers;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.WebPages;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/Table.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_Table_cshtml : System.Web.Mvc.WebViewPage<FacetView>
    {
        public _Areas_BasePlugin_Views_Facet_Table_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("\r\n");

WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Facet-Container\"");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 336), Tuple.Create("\"", 403)
, Tuple.Create(Tuple.Create("", 346), Tuple.Create("init(\'", 346), true)
, Tuple.Create(Tuple.Create("", 352), Tuple.Create<System.Object, System.Int32>(
#line 3 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                      ViewBag.ViewDefinitionName

#line default
#line hidden
, 352), false)
, Tuple.Create(Tuple.Create("", 379), Tuple.Create("\',", 379), true)
, Tuple.Create(Tuple.Create(" ", 381), Tuple.Create("\'", 382), true)
, Tuple.Create(Tuple.Create("", 383), Tuple.Create<System.Object, System.Int32>(
#line 3 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                     ViewBag.FacetName

#line default
#line hidden
, 383), false)
, Tuple.Create(Tuple.Create("", 401), Tuple.Create("\')", 401), true)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 404), Tuple.Create("\"", 435)
, Tuple.Create(Tuple.Create("", 417), Tuple.Create<System.Object, System.Int32>(
#line 4 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                                                                         ViewBag.FacetName

#line default
#line hidden
, 417), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 436), Tuple.Create("\"", 480)
, Tuple.Create(Tuple.Create("", 453), Tuple.Create<System.Object, System.Int32>(
#line 5 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                           ViewBag.ViewDefinitionName

#line default
#line hidden
, 453), false)
);

WriteAttribute("facet-group-key", Tuple.Create(" facet-group-key=\"", 481), Tuple.Create("\"", 524)
, Tuple.Create(Tuple.Create("", 499), Tuple.Create<System.Object, System.Int32>(
#line 7 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
           Model.FacetType.GroupKey

#line default
#line hidden
, 499), false)
);

WriteLiteral(">\r\n\r\n");

#line 9 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
     if (!Model.HideToolbar)
    {

#line default
#line hidden

WriteLiteral("        <pz-toolbar");

WriteLiteral(" ng-if=\"!isInModal\"");

WriteLiteral(" filter=\"{{FacetViewTypeName}}\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 636), Tuple.Create("\"", 667)
, Tuple.Create(Tuple.Create("", 649), Tuple.Create<System.Object, System.Int32>(
#line 10 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                              ViewBag.FacetName

#line default
#line hidden
, 649), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 668), Tuple.Create("\"", 712)
, Tuple.Create(Tuple.Create("", 685), Tuple.Create<System.Object, System.Int32>(
#line 10 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                                ViewBag.ViewDefinitionName

#line default
#line hidden
, 685), false)
);

WriteLiteral(">\r\n        </pz-toolbar>\r\n");

WriteLiteral("        <pz-insert-panel");

WriteLiteral(" ng-if=\"!isInModal\"");

WriteLiteral(" facet-creatable-types=\"CreatableTypes\"");

WriteLiteral(" insertable-types=\"InsertableTypes\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 858), Tuple.Create("\"", 889)
, Tuple.Create(Tuple.Create("", 871), Tuple.Create<System.Object, System.Int32>(
#line 12 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                 ViewBag.FacetName

#line default
#line hidden
, 871), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 890), Tuple.Create("\"", 934)
, Tuple.Create(Tuple.Create("", 907), Tuple.Create<System.Object, System.Int32>(
#line 12 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                                            ViewBag.ViewDefinitionName

#line default
#line hidden
, 907), false)
);

WriteLiteral(" register-selection-key-change-listener>\r\n        </pz-insert-panel>\r\n");

#line 14 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
    }

#line default
#line hidden

WriteLiteral("\r\n");

#line 16 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
     if (Model.FacetViewFilterSet.Types.Any())
    {

#line default
#line hidden

WriteLiteral("        <pz-filter");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 1087), Tuple.Create("\"", 1118)
, Tuple.Create(Tuple.Create("", 1100), Tuple.Create<System.Object, System.Int32>(
#line 18 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                 ViewBag.FacetName

#line default
#line hidden
, 1100), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 1119), Tuple.Create("\"", 1163)
, Tuple.Create(Tuple.Create("", 1136), Tuple.Create<System.Object, System.Int32>(
#line 18 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                                ViewBag.ViewDefinitionName

#line default
#line hidden
, 1136), false)
);

WriteLiteral(" scope-key=\"{{ScopeKey}}\"");

WriteLiteral(" register-context-key-change-listener>\r\n        </pz-filter>\r\n");

#line 20 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
    }

#line default
#line hidden

WriteLiteral("\r\n        <div");

WriteAttribute("class", Tuple.Create(" class=\"", 1272), Tuple.Create("\"", 1486)
, Tuple.Create(Tuple.Create("", 1280), Tuple.Create("PZ-MainContent-Inner-Container", 1280), true)
, Tuple.Create(Tuple.Create(" ", 1310), Tuple.Create("PZ-MainContent-Scroll", 1311), true)
, Tuple.Create(Tuple.Create(" ", 1332), Tuple.Create("PZ-MainContent-NoScroll", 1333), true)
, Tuple.Create(Tuple.Create(" ", 1356), Tuple.Create<System.Object, System.Int32>(
#line 23 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
 Model.HideToolbar ? "PZ-MainContent-HideToolbar" : ""

#line default
#line hidden
, 1357), false)
, Tuple.Create(Tuple.Create("  ", 1413), Tuple.Create<System.Object, System.Int32>(
#line 23 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
 Model.FacetViewFilterSet.Types.Any() ? "PZ-MainContent-Filters" : ""

#line default
#line hidden
, 1415), false)
);

WriteLiteral(">\r\n            <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loading");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 1557), Tuple.Create("\"", 1603)
, Tuple.Create(Tuple.Create("", 1574), Tuple.Create<System.Object, System.Int32>(
#line 24 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                                ViewBag.ViewDefinitionName

#line default
#line hidden
, 1574), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 1604), Tuple.Create("\"", 1635)
, Tuple.Create(Tuple.Create("", 1617), Tuple.Create<System.Object, System.Int32>(
#line 24 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                                      ViewBag.FacetName

#line default
#line hidden
, 1617), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");

#line 24 "..\..\Areas\BasePlugin\Views\Facet\Table.cshtml"
                                                                                                                                                             Write(System.Web.LocalizationHelpers.Localize("Loading"));

#line default
#line hidden

WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Loading-Icon\"");

WriteLiteral("></div></span></div>\r\n            <div");

WriteLiteral(" class=\"PZ-Grid pz-disable-alternating-row-style\"");

WriteLiteral(" id=\"pzGrid\"");

WriteLiteral(" ui-grid=\"tableOptions\"");

WriteLiteral(" pz-check-top ui-grid-edit ui-grid-cellnav ui-grid-resize-columns ui-grid-selection ui-grid-save-state ui-grid-clear-filter></div>\r\n        </div>\r\n    </div>");

        }
    }
}
#pragma warning restore 1591
