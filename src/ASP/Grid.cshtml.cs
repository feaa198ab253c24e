namespace ASP {
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.WebPages;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

    [System.CodeDom.Compiler.GeneratedCode("RazorGenerator", "2.0.0.0")]
    [PageVirtualPath("~/Areas/BasePlugin/Views/Facet/Grid.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_Grid_cshtml : WebViewPage<FacetView> {
        public _Areas_BasePlugin_Views_Facet_Grid_cshtml() {
        }

        public override void Execute() {
            WriteLiteral("<div");
            WriteLiteral(" class=\"PZ-Facet-Container\"");
            WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 111), Tuple.Create("\"", 296),
                Tuple.Create(Tuple.Create("", 121), Tuple.Create("init(\'", 121), true),
                Tuple.Create(Tuple.Create("", 127), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 127), false),
                Tuple.Create(Tuple.Create("", 154), Tuple.Create("\',", 154), true),
                Tuple.Create(Tuple.Create(" ", 156), Tuple.Create("\'", 157), true),
                Tuple.Create(Tuple.Create("", 158), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 158), false),
                Tuple.Create(Tuple.Create("", 176), Tuple.Create("\',", 176), true),
                Tuple.Create(Tuple.Create(" ", 178), Tuple.Create<System.Object, System.Int32>(ViewBag.IsServerSideSortingEnabled.ToString().ToLower(), 179), false),
                Tuple.Create(Tuple.Create("", 235), Tuple.Create(",", 235), true),
                Tuple.Create(Tuple.Create(" ", 236), Tuple.Create<System.Object, System.Int32>(ViewBag.IsServerSideFilteringEnabled.ToString().ToLower(), 237), false),
                Tuple.Create(Tuple.Create("", 295), Tuple.Create(")", 295), true));
            WriteLiteral(">\r\n\r\n");

            if (!Model.HideToolbar) {
                WriteLiteral("        <pz-toolbar");
                WriteLiteral(" ng-if=\"!isInModal\"");
                WriteLiteral(" filter=\"{{FacetViewTypeName}}\"");
                WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 408), Tuple.Create("\"", 439),
                    Tuple.Create(Tuple.Create("", 421), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 421), false));
                WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 440), Tuple.Create("\"", 484),
                    Tuple.Create(Tuple.Create("", 457), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 457), false));
                WriteAttribute("facet-group-key", Tuple.Create(" facet-group-key=\"", 485), Tuple.Create("\"", 528),
                    Tuple.Create(Tuple.Create("", 503), Tuple.Create<System.Object, System.Int32>(Model.FacetType.GroupKey, 503), false));
                WriteLiteral(" scope-key=\"{{ScopeKey}}\"");
                WriteLiteral(">\r\n        </pz-toolbar>\r\n");

                WriteLiteral("        <pz-insert-panel");
                WriteLiteral(" ng-if=\"!isInModal\"");
                WriteLiteral(" facet-creatable-types=\"CreatableTypes\"");
                WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 664), Tuple.Create("\"", 695),
                    Tuple.Create(Tuple.Create("", 677), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 677), false));
                WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 696), Tuple.Create("\"", 740),
                    Tuple.Create(Tuple.Create("", 713), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 713), false));
                WriteLiteral(" scope-key=\"{{ScopeKey}}\"");
                WriteLiteral(" register-context-key-change-listener>\r\n        </pz-insert-panel>\r\n");
            }

            WriteLiteral("\r\n");

            if (Model.FacetViewFilterSet.Types.Any()) {
                WriteLiteral("        <pz-filter");
                WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 916), Tuple.Create("\"", 947),
                    Tuple.Create(Tuple.Create("", 929), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 929), false));
                WriteLiteral(" dialog-data=\"pzDialog\"");
                WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 971), Tuple.Create("\"", 1015),
                    Tuple.Create(Tuple.Create("", 988), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 988), false));
                WriteLiteral(" scope-key=\"{{ScopeKey}}\"");
                WriteLiteral(" is-in-modal=\"{{isInModal}}\"");
                WriteLiteral(" register-context-key-change-listener>\r\n        </pz-filter>\r\n");
            }

            WriteLiteral("\r\n    <div");
            WriteAttribute("class", Tuple.Create(" class=\"", 1148), Tuple.Create("\"", 1361),
                Tuple.Create(Tuple.Create("", 1156), Tuple.Create("PZ-MainContent-Inner-Container", 1156), true),
                Tuple.Create(Tuple.Create(" ", 1186), Tuple.Create("PZ-MainContent-Scroll", 1187), true),
                Tuple.Create(Tuple.Create(" ", 1208), Tuple.Create("PZ-MainContent-NoScroll", 1209), true),
                Tuple.Create(Tuple.Create(" ", 1232), Tuple.Create<System.Object, System.Int32>(Model.HideToolbar ? "PZ-MainContent-HideToolbar" : "", 1233), false),
                Tuple.Create(Tuple.Create(" ", 1289), Tuple.Create<System.Object, System.Int32>(Model.FacetViewFilterSet.Types.Any() ? "PZ-MainContent-Filters" : "", 1290), false));
            WriteLiteral(">\r\n        <div");
            WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");
            WriteLiteral(" pz-loading");
            WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 1428), Tuple.Create("\"", 1474),
                Tuple.Create(Tuple.Create("", 1445), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName, 1445), false));
            WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 1475), Tuple.Create("\"", 1506),
                Tuple.Create(Tuple.Create("", 1488), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName, 1488), false));
            WriteLiteral("><span");
            WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");
            WriteLiteral(">");
            Write(LocalizationHelpers.Localize("Loading"));
            WriteLiteral("<div");
            WriteLiteral(" class=\"PZ-Loading-Icon\"");
            WriteLiteral("></div></span></div>\r\n        <div");
            WriteLiteral(" ng-if=\"!isInfiniteScrollEnabled\"");
            WriteLiteral(" class=\"PZ-Grid pz-disable-alternating-row-style pz-printable-content\"");
            WriteLiteral(" id=\"pzGrid\"");
            WriteLiteral(" ui-grid=\"gridOptions\"");
            WriteLiteral(" pz-check-top ui-grid-edit ui-grid-row-edit ui-grid-resize-columns ui-grid-selection ui-grid-save-state ui-grid-clear-filter ui-grid-auto-resize ui-grid-infinite-scroll ui-grid-pagination></div>\r\n        <div");
            WriteLiteral(" ng-if=\"isInfiniteScrollEnabled\"");
            WriteLiteral(" class=\"PZ-Grid pz-disable-alternating-row-style pz-printable-content\"");
            WriteLiteral(" id=\"pzGrid\"");
            WriteLiteral(" ui-grid=\"gridOptions\"");
            WriteLiteral(" pz-check-top ui-grid-edit ui-grid-row-edit ui-grid-resize-columns ui-grid-selection ui-grid-save-state ui-grid-clear-filter ui-grid-auto-resize ui-grid-infinite-scroll></div>\r\n    </div>\r\n\r\n</div>");
        }
    }
}
