#pragma warning disable 1591

namespace ASP
{
    #line hidden
    using System;
    using System.IO;
    using Evvitor.Base.Rendering;
    using System.Web;
    using Evvitor.Web.Interfaces;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.WebPages;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    using System.Web.Script.Serialization;
    using System.Web.WebPages.Html;
    using Evvitor.Base.Framework;
    
    #line default
    #line hidden

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/CombinedView.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_CombinedView_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.CombinedFacetView>
    {
        public _Areas_BasePlugin_Views_Facet_CombinedView_cshtml()
        {
        }

public override void Execute()
{
Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.CombinedFacetView facetViewModel = Model;

int i = 0;
        
        #line default
        #line hidden


WriteLiteral("\r\n\r\n");


            
            #line 3 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
Write(System.Web.LayoutHelpers.GetCombinedView(facetViewModel, (string)ViewBag.ViewDefinitionName, item => new System.Web.WebPages.HelperResult(__razor_template_writer => {

            #line default
            #line hidden

WriteLiteralTo(__razor_template_writer, "<div ui-layout-container ");


            
            #line 3 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
WriteTo(__razor_template_writer, System.Web.LayoutHelpers.GetFacetViewRefSettings(facetViewModel, item, i++, (Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role)ViewBag.Data));

            
            #line default
            #line hidden
WriteLiteralTo(__razor_template_writer, ">\r\n");


            
            #line 4 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
    if (facetViewModel.FacetType.FacetViews.TryGetValue(item.Key, out Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetView facetView))
    {
var type = $"{facetView.Type}";
var scope = !string.IsNullOrWhiteSpace(item.Scope) ? item.Scope : "main";
        
            #line default
            #line hidden
WriteLiteralTo(__razor_template_writer, "            <pz-view");


WriteAttributeTo(__razor_template_writer, "facet-name", Tuple.Create(" facet-name=\"", 636), Tuple.Create("\"", 670)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
, Tuple.Create(Tuple.Create("", 649), Tuple.Create<System.Object, System.Int32>(Model.FacetType.Name
            
            #line default
            #line hidden
, 649), false)
);


WriteAttributeTo(__razor_template_writer, "facet-view-key", Tuple.Create(" facet-view-key='", 671), Tuple.Create("'", 697)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
                                                                , Tuple.Create(Tuple.Create("", 688), Tuple.Create<System.Object, System.Int32>(item.Key
            
            #line default
            #line hidden
, 688), false)
);


WriteAttributeTo(__razor_template_writer, "facet-view-type", Tuple.Create(" facet-view-type=\"", 698), Tuple.Create("\"", 744)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
                                                                                     , Tuple.Create(Tuple.Create("", 716), Tuple.Create<System.Object, System.Int32>(type.ToLowerInvariant()
            
            #line default
            #line hidden
, 716), false)
);


WriteAttributeTo(__razor_template_writer, "facet-group-key", Tuple.Create(" facet-group-key=\"", 745), Tuple.Create("\"", 788)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
                                                                                                                 , Tuple.Create(Tuple.Create("", 763), Tuple.Create<System.Object, System.Int32>(Model.FacetType.GroupKey
            
            #line default
            #line hidden
, 763), false)
);


WriteAttributeTo(__razor_template_writer, "scope-key", Tuple.Create(" scope-key=\"", 789), Tuple.Create("\"", 810)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
                                                   , Tuple.Create(Tuple.Create("", 801), Tuple.Create<System.Object, System.Int32>(scope
            
            #line default
            #line hidden
, 801), false)
);

WriteLiteralTo(__razor_template_writer, "></pz-view>\r\n");


    }

WriteLiteralTo(__razor_template_writer, "\r\n</div> ");


            
            #line 11 "..\..\Areas\BasePlugin\Views\Facet\CombinedView.cshtml"
                                             })));

            
            #line default
            #line hidden
}
    }
}
#pragma warning restore 1591
