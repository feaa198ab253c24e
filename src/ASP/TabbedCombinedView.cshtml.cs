#pragma warning disable 1591

namespace ASP
{
    #line 1 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using System;
    
    #line default
    #line hidden
    
    #line 2 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    
    #line default
    #line hidden
    
    #line 3 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using System.Web;
    
    #line default
    #line hidden
    using System.Web.Helpers;
    
    #line 4 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using System.Web.Mvc;
    
    #line default
    #line hidden
    using System.Web.Mvc.Ajax;
    
    #line 5 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using System.Web.Mvc.Html;
    
    #line default
    #line hidden
    using System.Web.Routing;
    
    #line 6 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using System.Web.WebPages;
    
    #line default
    #line hidden
    using System.Web.UI;
    
    #line 7 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using Evvitor;
    
    #line default
    #line hidden
    
    #line 8 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using Evvitor.Base.Framework;
    
    #line default
    #line hidden
    
    #line 9 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    
    #line default
    #line hidden
    
    #line 10 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    
    #line default
    #line hidden
    
    #line 11 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using TabCounter = System.Func<int?>;
    
    #line default
    #line hidden
    using System.Web.WebPages.Html;
    
    #line 12 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    
    #line default
    #line hidden
    
    #line 13 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using Evvitor.Base.WebUtilities;
    
    #line default
    #line hidden
    
    #line 14 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using WebApplication = Evvitor.Base.WebUtilities.WebApplication;
    
    #line default
    #line hidden
    
    #line 15 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using Evvitor.Base.WebUtilities.Security;
    
    #line default
    #line hidden
    
    #line 16 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    
    #line default
    #line hidden
    using Evvitor.Web.Interfaces;
    
    #line 17 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    
    #line default
    #line hidden
    
    #line 2 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    
    #line default
    #line hidden
    
    #line 3 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    
    #line default
    #line hidden
    using System.Linq.Expressions;
    using System.Security;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_TabbedCombinedView_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.TabbedCombinedFacetView>
    {
        public _Areas_BasePlugin_Views_Facet_TabbedCombinedView_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("<uib-tabset");

WriteLiteral(" active=\"active\"");

WriteLiteral(">\r\n");

            
            #line 20 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
 int i = 0; var view = Model;

            
            #line default
            #line hidden
WriteLiteral("\r\n");

            
            #line 22 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
 foreach (var facetViewRef in RuleSetHelper.GetFilteredFacetViewRefs(view, WebApplication.Current.StorageContext)) { var context = (CombinedFacetViewRef)facetViewRef; FacetView tab; if (Model.FacetType.FacetViews.TryGetValue(context.Key, out tab)) { var type = string.Format("{0}", tab.Type); var scopeKey = !string.IsNullOrWhiteSpace(context.Scope) ? context.Scope : "main";

            
            #line default
            #line hidden
WriteLiteral("    <uib-tab");

WriteAttribute("index", Tuple.Create(" index=\"", 791), Tuple.Create("\"", 805)
            
            #line 24 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 799), Tuple.Create<System.Object, System.Int32>(i
            
            #line default
            #line hidden
, 799), false)
);

WriteAttribute("heading", Tuple.Create(" heading=\"", 806), Tuple.Create("\"", 897)
            
            #line 24 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 816), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(tab, WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 816), false)
);

WriteAttribute("select", Tuple.Create(" select=\"", 898), Tuple.Create("\"", 929)
, Tuple.Create(Tuple.Create("", 907), Tuple.Create("selectTab(\'", 907), true)
            
            #line 24 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 918), Tuple.Create<System.Object, System.Int32>(scopeKey
            
            #line default
            #line hidden
, 918), false)
, Tuple.Create(Tuple.Create("", 927), Tuple.Create("\')", 927), true)
);

WriteLiteral(">\r\n        <div");

WriteAttribute("ng-if", Tuple.Create(" ng-if=\"", 945), Tuple.Create("\"", 969)
, Tuple.Create(Tuple.Create("", 953), Tuple.Create("active", 953), true)
, Tuple.Create(Tuple.Create(" ", 959), Tuple.Create("==", 960), true)
            
            #line 25 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create(" ", 962), Tuple.Create<System.Object, System.Int32>(i
            
            #line default
            #line hidden
, 963), false)
);

WriteLiteral(">\r\n            <pz-view");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 993), Tuple.Create("\"", 1027)
            
            #line 26 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 1006), Tuple.Create<System.Object, System.Int32>(Model.FacetType.Name
            
            #line default
            #line hidden
, 1006), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key='", 1028), Tuple.Create("'", 1062)
            
            #line 26 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 1045), Tuple.Create<System.Object, System.Int32>(context.Key
            
            #line default
            #line hidden
, 1045), false)
);

WriteAttribute("facet-view-type", Tuple.Create(" facet-view-type=\"", 1063), Tuple.Create("\"", 1109)
            
            #line 26 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 1081), Tuple.Create<System.Object, System.Int32>(type.ToLowerInvariant()
            
            #line default
            #line hidden
, 1081), false)
);

WriteAttribute("facet-group-key", Tuple.Create(" facet-group-key=\"", 1110), Tuple.Create("\"", 1153)
            
            #line 26 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 1128), Tuple.Create<System.Object, System.Int32>(Model.FacetType.GroupKey
            
            #line default
            #line hidden
, 1128), false)
);

WriteAttribute("scope-key", Tuple.Create(" scope-key=\"", 1154), Tuple.Create("\"", 1175)
            
            #line 26 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 1166), Tuple.Create<System.Object, System.Int32>(scopeKey
            
            #line default
            #line hidden
, 1166), false)
);

WriteLiteral(" ></pz-view>\r\n        </div>\r\n    </uib-tab>\r\n");

            
            #line 28 "/Areas/BasePlugin/Views/Facet/TabbedCombinedView.cshtml"
    i++; } }

            
            #line default
            #line hidden
WriteLiteral("\r\n</uib-tabset>\r\n\r\n");

        }
    }
}
#pragma warning restore 1591
