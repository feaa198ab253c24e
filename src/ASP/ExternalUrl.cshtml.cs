#pragma warning disable 1591

namespace ASP
{
    using Evvitor.Web.Models.Menu;
    using System;
    using System.IO;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Optimization;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    
    #line 1 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\ExternalUrl.cshtml"
    using System.Web.Mvc.Html;
    
    #line default
    #line hidden
    using System.Web.UI.WebControls;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Dialogs/ExternalUrl.cshtml")]
    public class _Areas_BasePlugin_Views_Dialogs_ExternalUrl_cshtml : System.Web.Mvc.WebViewPage<MenuItemModel>
    {
        public _Areas_BasePlugin_Views_Dialogs_ExternalUrl_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("\r\n");

string url = Model.NavigationMemberItem.GetSetting("ExternalUrl");
string cssClass = Model.NavigationMemberItem.GetSetting("CssClass"); 
string style = Model.NavigationMemberItem.GetSetting("Style");
string alignment = string.Equals(Model.NavigationMemberItem.GetSetting("Alignment"), "Left", StringComparison.InvariantCultureIgnoreCase) ? "dropdown-menu-left" : "dropdown-menu-right";

WriteLiteral("\r\n<div");

WriteAttribute("class", Tuple.Create(" class=\"", 690), Tuple.Create("\"", 730)
, Tuple.Create(Tuple.Create("", 698), Tuple.Create("dropdown-menu", 698), true)
, Tuple.Create(Tuple.Create(" ", 711), Tuple.Create<System.Object, System.Int32>(alignment
, 712), false)
);

WriteLiteral(" uib-dropdown-menu");

WriteLiteral(" role=\"menu\"");

WriteLiteral(" aria-labelledby=\"\"");

WriteLiteral(">\r\n    <div");

WriteLiteral(" class=\"PZ-ToolbarDialogContent\"");

WriteLiteral(">\r\n        <div");

WriteAttribute("class", Tuple.Create(" class=\"", 838), Tuple.Create("\"", 855)
, Tuple.Create(Tuple.Create("", 846), Tuple.Create<System.Object, System.Int32>(cssClass
, 846), false)
);

WriteAttribute("style", Tuple.Create(" style=\"", 856), Tuple.Create("\"", 887)
, Tuple.Create(Tuple.Create("", 864), Tuple.Create("overflow:", 864), true)
, Tuple.Create(Tuple.Create(" ", 873), Tuple.Create("hidden;", 874), true)
, Tuple.Create(Tuple.Create("", 881), Tuple.Create<System.Object, System.Int32>(style
, 881), false)
);

WriteLiteral(">\r\n            <iframe seamless");

WriteLiteral(" sandbox=\"allow-modals allow-top-navigation allow-same-origin allow-popups allow-popup" +
"s-to-escape-sandbox allow-forms allow-scripts\"");

WriteLiteral(" width=\"100%\"");

WriteLiteral(" height=\"100%\"");

WriteLiteral(" frameborder=\"0\"");

WriteLiteral(" marginwidth=\"0\"");

WriteLiteral(" marginheight=\"0\"");

WriteAttribute("ng-src", Tuple.Create(" ng-src=\"", 1127), Tuple.Create("\"", 1148)
, Tuple.Create(Tuple.Create("", 1136), Tuple.Create<System.Object, System.Int32>(url
, 1136), false)
);

WriteLiteral("></iframe>\r\n        </div>\r\n    </div>\r\n</div>");

        }
    }
}
#pragma warning restore 1591
