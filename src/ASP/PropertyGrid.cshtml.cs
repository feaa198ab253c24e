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
    
    #line 1 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
    using System.Web.Mvc.Html;
    
    #line default
    #line hidden
    using System.Web.UI.WebControls;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Dialogs/PropertyGrid.cshtml")]
    public class _Areas_BasePlugin_Views_Dialogs_PropertyGrid_cshtml : System.Web.Mvc.WebViewPage<MenuItemModel>
    {
        public _Areas_BasePlugin_Views_Dialogs_PropertyGrid_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("\r\n");

string facet = Model.NavigationMemberItem.GetSetting("Facet");
string view = Model.NavigationMemberItem.GetSetting("FacetView");
string viewgroup = Model.NavigationMemberItem.GetSetting("GroupKey");
var showToolbar = false;
bool.TryParse(Model.NavigationMemberItem.GetSetting("ShowToolbar"), out showToolbar);
var entityOrigin = Model.NavigationMemberItem.GetSetting("EntityOriginKey"); 
string alignment = string.Equals(Model.NavigationMemberItem.GetSetting("Alignment"), "Left", StringComparison.InvariantCultureIgnoreCase) ? "dropdown-menu-left" : "dropdown-menu-right";

WriteLiteral("\r\n<div");

WriteAttribute("class", Tuple.Create(" class=\"", 867), Tuple.Create("\"", 907)
, Tuple.Create(Tuple.Create("", 875), Tuple.Create("dropdown-menu", 875), true)
, Tuple.Create(Tuple.Create(" ", 888), Tuple.Create<System.Object, System.Int32>(alignment
, 889), false)
);

WriteLiteral(" uib-dropdown-menu");

WriteLiteral(" role=\"menu\"");

WriteLiteral(" aria-labelledby=\"\"");

WriteLiteral(">\r\n\r\n");

            
            #line 13 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
    
        if(showToolbar)
        {

            
            #line default
            #line hidden
WriteLiteral("        <pz-toolbar");

WriteAttribute("filter", Tuple.Create(" filter=\"", 1011), Tuple.Create("\"", 1033)
            
            #line 16 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
, Tuple.Create(Tuple.Create("", 1020), Tuple.Create<System.Object, System.Int32>(view
, 1020), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 1034), Tuple.Create("\"", 1057)
            
            #line 16 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
, Tuple.Create(Tuple.Create("", 1047), Tuple.Create<System.Object, System.Int32>(facet
, 1047), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 1058), Tuple.Create("\"", 1088)
            
            #line 16 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
             , Tuple.Create(Tuple.Create("", 1075), Tuple.Create<System.Object, System.Int32>(view
, 1075), false)
);

WriteAttribute("facet-group-key", Tuple.Create(" facet-group-key=\"", 1089), Tuple.Create("\"", 1116)
            
            #line 16 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
, Tuple.Create(Tuple.Create("", 1107), Tuple.Create<System.Object, System.Int32>(viewgroup
, 1107), false)
);

WriteLiteral(">\r\n        </pz-toolbar>\r\n");

            
            #line 18 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
        }
        

            
            #line default
            #line hidden
WriteLiteral("\r\n\r\n    <div");

WriteLiteral(" class=\"PZ-ToolbarDialogContent\"");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.insert\"");

WriteLiteral(" data-pz-parent-sender=\"");

            
            #line 22 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
Write(string.Format("tb_{0}", Model.IdString));

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(">\r\n        <div");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 1318), Tuple.Create("\"", 1377)
, Tuple.Create(Tuple.Create("", 1328), Tuple.Create("init(\'", 1328), true)
            
            #line 23 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
, Tuple.Create(Tuple.Create("", 1334), Tuple.Create<System.Object, System.Int32>(view
, 1334), false)
, Tuple.Create(Tuple.Create("", 1347), Tuple.Create("\',", 1347), true)
, Tuple.Create(Tuple.Create(" ", 1349), Tuple.Create("\'", 1350), true)
            
            #line 23 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
, Tuple.Create(Tuple.Create("", 1351), Tuple.Create<System.Object, System.Int32>(facet
, 1351), false)
, Tuple.Create(Tuple.Create("", 1361), Tuple.Create("\',", 1361), true)
, Tuple.Create(Tuple.Create(" ", 1363), Tuple.Create("\'", 1364), true)
            
            #line 23 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\PropertyGrid.cshtml"
, Tuple.Create(Tuple.Create("", 1365), Tuple.Create<System.Object, System.Int32>(entityOrigin
, 1365), false)
, Tuple.Create(Tuple.Create("", 1375), Tuple.Create("\')", 1375), true)
);

WriteLiteral(">\r\n            <pz-property-grid");

WriteLiteral(" class=\"modal-propertygrid\"");

WriteLiteral(" ></pz-property-grid>\r\n        </div>\r\n    </div>\r\n</div>");

        }
    }
}
#pragma warning restore 1591
