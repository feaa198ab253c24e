#pragma warning disable 1591

namespace ASP
{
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
    using System.Web.WebPages;
    using System.Web.WebPages.Html;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/ExternalFrame.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_ExternalFrame_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet>
    {
        public _Areas_BasePlugin_Views_Facet_ExternalFrame_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Facet-Container\"");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 103), Tuple.Create("\"", 170)
, Tuple.Create(Tuple.Create("", 113), Tuple.Create("init(\'", 113), true)
            
            #line 4 "..\..\Areas\BasePlugin\Views\Facet\ExternalFrame.cshtml"
, Tuple.Create(Tuple.Create("", 119), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
            , 119), false)
, Tuple.Create(Tuple.Create("", 146), Tuple.Create("\',", 146), true)
, Tuple.Create(Tuple.Create(" ", 148), Tuple.Create("\'", 149), true)
            
            #line 4 "..\..\Areas\BasePlugin\Views\Facet\ExternalFrame.cshtml"
           , Tuple.Create(Tuple.Create("", 150), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
            , 150), false)
, Tuple.Create(Tuple.Create("", 168), Tuple.Create("\')", 168), true)
);

WriteLiteral(">\r\n\r\n    <pz-toolbar");

WriteLiteral(" filter=\"{{FacetViewTypeName}}\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 222), Tuple.Create("\"", 253)
, Tuple.Create(Tuple.Create("", 235), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
            , 235), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 254), Tuple.Create("\"", 298)
, Tuple.Create(Tuple.Create("", 271), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
            , 271), false)
);

WriteLiteral(">\r\n    </pz-toolbar>\r\n\r\n    <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loaded");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 381), Tuple.Create("\"", 427)
, Tuple.Create(Tuple.Create("", 398), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
            , 398), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 428), Tuple.Create("\"", 459)
, Tuple.Create(Tuple.Create("", 441), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
            , 441), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");


            
            #line 8 "..\..\Areas\BasePlugin\Views\Facet\ExternalFrame.cshtml"
Write(LocalizationHelpers.Localize("ViewNotAvailable"));

            
            #line default
            #line hidden
WriteLiteral("</span></div>\r\n    <div");

WriteLiteral(" id=\"FrameViewport\"");

WriteLiteral(" data-ng-hide=\"viewAvailable == false\"");

WriteLiteral(" data-ng-show=\"viewAvailable == true\"");

WriteLiteral(" class=\"PZ-MainContent-Inner-Container PZ-MainContent-Scroll\"");

WriteLiteral(" pz-check-top>\r\n        <pz-frame />\r\n    </div>\r\n\r\n</div>   \r\n");

        }
    }
}
#pragma warning restore 1591
