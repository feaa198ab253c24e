#pragma warning disable 1591

namespace ASP
{
    #line 1 "DialogTemplate.cshtml"
    
    #line default
    #line hidden
    using System.Web;
    using System.Web.Helpers;
    
    #line 2 "DialogTemplate.cshtml"
    using System.Web.Mvc;
    
    #line default
    #line hidden
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Optimization;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.WebPages;
    
    #line 1 "DialogTemplate.cshtml"
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    
    #line default
    #line hidden
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Dialogs/DialogTemplate.cshtml")]
    public class _Areas_BasePlugin_Views_Dialogs_DialogTemplate_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.ContentDefinition>
    {
        public _Areas_BasePlugin_Views_Dialogs_DialogTemplate_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("\r\n<div");

WriteLiteral(" id=\"DialogHeader\"");

WriteLiteral(" class=\"modal-header TopNavigationBar\"");

WriteLiteral(">\r\n    <button");

WriteLiteral(" type=\"button\"");

WriteLiteral(" class=\"btn close\"");

WriteLiteral(" ng-disabled=\"pzDialog.buttonDisabled\"");

WriteLiteral(" ng-click=\"pzDialog.cancel();\"");

WriteLiteral(" aria-hidden=\"true\"");

WriteLiteral("><i");

WriteLiteral(" class=\"glyphicon glyphicon-remove btn-xs\"");

WriteLiteral("></i></button>\r\n    <button");

WriteLiteral(" type=\"button\"");

WriteLiteral(" class=\"btn close\"");

WriteLiteral(" ng-click=\"pzDialog.toggleFullscreen($event);\"");

WriteLiteral(" aria-hidden=\"true\"");

WriteLiteral("><i");

WriteLiteral(" class=\"glyphicon glyphicon-fullscreen btn-xs\"");

WriteLiteral("></i></button>\r\n    <span");

WriteLiteral(" class=\"modal-title PZ-Dialog-Header-FirstRow\"");

WriteLiteral(">{{pzDialog.title}}</span>\r\n    <ul");

WriteLiteral(" class=\"PZ-Dialog-Header-Selection\"");

WriteLiteral(">\r\n        <li");

WriteLiteral(" ng-repeat=\"navItem in pzDialog.availableViews\"");

WriteLiteral(" \r\n            ng-if=\"navItem.baseType.toLowerCase() == \'grid\' \r\n            " +
"|| navItem.baseType.toLowerCase() == \'related\'\r\n            || nav" +
"Item.baseType.toLowerCase() == \'treelist\'\r\n            || na" +
"vItem.baseType.toLowerCase() == \'insert\'\r\n            || na" +
"vItem.baseType.toLowerCase() == \'list\'\r\n            || nav" +
"Item.baseType.toLowerCase() == \'translate\'\r\n            |" +
"| navItem.baseType.toLowerCase() == \'layoutview\'\"");

WriteLiteral(">\r\n            <a");

WriteLiteral(" class=\"NavigationButton MenuButton\"");

WriteLiteral(" ng-class=\"{ TopNavigationBarLinkFocus: (navItem.type == pzDialog.currentFacetVi" +
"ewKey)}\"");

WriteLiteral(" ng-click=\"pzDialog.selectCurrentFacetView(navItem)\"");

WriteLiteral(">{{ pzDialog.title != navItem.title ? navItem.title : null}}</a>\r\n        </" +
"li>\r\n    </ul>\r\n</div>\r\n\r\n<div");

WriteLiteral(" ng-repeat-start=\"navItem in pzDialog.availableViews\"");

WriteLiteral("></div>\r\n\r\n<div");

WriteLiteral(" class=\"modal-body\"");

WriteLiteral(" ng-if=\"pzDialog.currentFacetViewKey == navItem.type  || pzDialog.isLoadedNavItem(n" +
"avItem)\"");

WriteLiteral(" ng-show=\"pzDialog.currentFacetViewKey == navItem.type\"");

WriteLiteral(" pz-no-permission-view>\r\n    <div");

WriteLiteral(" ng-include=\"navItem.templateUrl()\"");

WriteLiteral(" ng-if=\"navItem.baseType.toLowerCase() == \'treelist\'\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.treelist\"");

WriteLiteral("></div>\r\n    <div");

WriteLiteral(" ng-include=\"navItem.templateUrl()\"");

WriteLiteral(" ng-if=\"navItem.baseType.toLowerCase() == \'grid\'\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.grid\"");

WriteLiteral("></div>\r\n    <div");

WriteLiteral(" ng-include=\"navItem.templateUrl()\"");

WriteLiteral(" ng-if=\"navItem.baseType.toLowerCase() == \'related\'\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.related\"");

WriteLiteral("></div>\r\n    <div");

WriteLiteral(" ng-include=\"navItem.templateUrl()\"");

WriteLiteral(" ng-if=\"navItem.baseType.toLowerCase() == \'insert\'\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.insert\"");

WriteLiteral("></div>\r\n    <div");

WriteLiteral(" ng-include=\"navItem.templateUrl()\"");

WriteLiteral(" ng-if=\"navItem.baseType.toLowerCase() == \'list\'\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.list\"");

WriteLiteral("></div>\r\n    <div");

WriteLiteral(" ng-include=\"navItem.templateUrl()\"");

WriteLiteral(" ng-if=\"navItem.baseType.toLowerCase() == \'translate\'\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.translate\"");

WriteLiteral("></div>\r\n    <div");

WriteLiteral(" ng-include=\"navItem.templateUrl()\"");

WriteLiteral(" ng-if=\"navItem.baseType.toLowerCase() == \'layoutview\'\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.layoutview\"");

WriteLiteral("></div>\r\n</div>\r\n\r\n<div");

WriteLiteral(" ng-repeat-end=\"\"");

WriteLiteral("></div>\r\n\r\n<div");

WriteLiteral(" class=\"modal-footer\"");

WriteLiteral(">\r\n    <p");

WriteLiteral(" class=\"col-xs-12 col-sm-8 modal-footer-notice\"");

WriteLiteral(" ng-if=\"pzDialog.description != null\"");

WriteLiteral(">{{::pzDialog.description}}</p>\r\n    <button");

WriteLiteral(" type=\"button\"");

WriteLiteral(" ng-disabled=\"pzDialog.buttonDisabled || pzDialog.okButtonDisabled\"");

WriteLiteral(" ng-if=\"pzDialog.hasOnOk\"");

WriteLiteral(" ng-click=\"pzDialog.ok();\"");

WriteLiteral(" class=\"PZ-ModalDialogButton PZ-Button PZ-Ok\"");

WriteLiteral(">");

            
            #line 69 "DialogTemplate.cshtml"
       Write(System.Web.LocalizationHelpers.Localize("OkButton"));

            
            #line default
            #line hidden
WriteLiteral("</button>\r\n    <button");

WriteLiteral(" type=\"button\"");

WriteLiteral(" ng-disabled=\"pzDialog.buttonDisabled\"");

WriteLiteral(" ng-if=\"pzDialog.hasOnOk\"");

WriteLiteral(" ng-click=\"pzDialog.cancel();\"");

WriteLiteral(" class=\"PZ-ModalDialogButton PZ-Button PZ-Cancel\"");

WriteLiteral(">");

            
            #line 70 "DialogTemplate.cshtml"
                                                                                                     Write(System.Web.LocalizationHelpers.Localize("CancelButton"));

            
            #line default
            #line hidden
WriteLiteral("</button>\r\n    <button");

WriteLiteral(" type=\"button\"");

WriteLiteral(" ng-disabled=\"pzDialog.buttonDisabled\"");

WriteLiteral(" ng-if=\"!pzDialog.hasOnOk\"");

WriteLiteral(" ng-click=\"pzDialog.cancel();\"");

WriteLiteral(" class=\"PZ-ModalDialogButton PZ-Button PZ-Close\"");

WriteLiteral(">");

            
            #line 71 "DialogTemplate.cshtml"
                                                                                           Write(System.Web.LocalizationHelpers.Localize("CloseButton"));

            
            #line default
            #line hidden
WriteLiteral("</button>\r\n\r\n</div>\r\n<pz-dialog-modal-content></pz-dialog-modal-content>\r\n");

        }
    }
}
#pragma warning restore 1591
