#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.Web;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/DiagramEditor.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_DiagramEditor_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet>
    {
        public _Areas_BasePlugin_Views_Facet_DiagramEditor_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("<div");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 76), Tuple.Create("\"", 143)
, Tuple.Create(Tuple.Create("", 86), Tuple.Create("init(\'", 86), true)
            
            #line 30 "..\..\Areas\BasePlugin\Views\Facet\DiagramEditor.cshtml"
, Tuple.Create(Tuple.Create("", 92), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 92), false)
, Tuple.Create(Tuple.Create("", 119), Tuple.Create("\',", 119), true)
, Tuple.Create(Tuple.Create(" ", 121), Tuple.Create("\'", 122), true)
            
            #line 30 "..\..\Areas\BasePlugin\Views\Facet\DiagramEditor.cshtml"
, Tuple.Create(Tuple.Create("", 123), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 123), false)
, Tuple.Create(Tuple.Create("", 141), Tuple.Create("\')", 141), true)
);

WriteLiteral(" style=\"height: 100%; width: 100%\"");

WriteLiteral(">\r\n\r\n    <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loaded");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 241), Tuple.Create("\"", 287)
            
            #line 33 "..\..\Areas\BasePlugin\Views\Facet\DiagramEditor.cshtml"
, Tuple.Create(Tuple.Create("", 258), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
            
            #line default
            #line hidden
, 258), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 288), Tuple.Create("\"", 319)
            
            #line 33 "..\..\Areas\BasePlugin\Views\Facet\DiagramEditor.cshtml"
                                                        , Tuple.Create(Tuple.Create("", 301), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
            
            #line default
            #line hidden
, 301), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");

            
            #line 33 "..\..\Areas\BasePlugin\Views\Facet\DiagramEditor.cshtml"
                                                                                                            Write(LocalizationHelpers.Localize("ViewNotAvailable"));

            
            #line default
            #line hidden
WriteLiteral("</span></div>\r\n    <div");

WriteLiteral(" class=\"geEditor\"");

WriteLiteral(">\r\n        <pz-diagram-editor");

WriteLiteral(" ng-if=\"viewAvailable == true\"");

WriteLiteral("></pz-diagram-editor>\r\n        <div");

WriteLiteral(" id=\"pz-diagram-editor-save-container\"");

WriteLiteral(" style=\"visibility: collapse\"");

WriteLiteral("></div>\r\n    </div>\r\n\r\n</div>\r\n\r\n");

        }
    }
}
#pragma warning restore 1591
