#pragma warning disable 1591

namespace ASP
{
    using Evvitor.Base.Framework.Storage.StorageCreation;
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Optimization;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    
    #line 1 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\Storages.cshtml"
    using System.Web.Mvc.Html;
    
    #line default
    #line hidden
    using System.Web.UI.WebControls;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Dialogs/Storages.cshtml")]
    public class _Areas_BasePlugin_Views_Dialogs_Storages_cshtml : System.Web.Mvc.WebViewPage<IOrderedEnumerable<StorageMetaData>>
    {
        public _Areas_BasePlugin_Views_Dialogs_Storages_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("\r\n");

            
            #line 2 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\Storages.cshtml"
  
	Layout = null;

            
            #line default
            #line hidden
WriteLiteral("\r\n<div");

WriteLiteral(" class=\"dropdown-menu\"");

WriteLiteral(" uib-dropdown-menu");

WriteLiteral(" role=\"menu\"");

WriteLiteral(" aria-labelledby=\"StoragesDialog\"");

WriteLiteral(">\r\n\r\n    <div");

WriteLiteral(" id=\"StoragesDialog\"");

WriteLiteral(" data-pz-dialog=\"StoragesDialog\"");

WriteLiteral(" class=\"PZ-Dropdown-Selection-Dialog-Container\"");

WriteLiteral(">\r\n        <div>\r\n");

            
            #line 13 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\Storages.cshtml"
               foreach (var storage in Model)
               {
                
            
            #line default
            #line hidden
WriteLiteral("                <div");

WriteLiteral(" class=\"PZ-Dropdown-Selection-Dialog-Item\"");

WriteLiteral(" data-pz-url=\"~/{storagecollection}/");

            
            #line 15 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\Storages.cshtml"
                                                                                       Write(storage.Id);

            
            #line default
            #line hidden
WriteLiteral("/{data}/{lcid}/Home/Index\"");

WriteLiteral(" data-pz-action=\"Navigate\"");

WriteLiteral(">\r\n                    <span");

WriteLiteral(" class=\"PZ-Dropdown-Selection-Dialog-Name\"");

WriteLiteral(">");

            
            #line 16 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\Storages.cshtml"
                                                                                        Write(storage.GetDisplayName());

            
            #line default
            #line hidden
WriteLiteral("</span>\r\n                </div>\r\n");

            
            #line 18 "C:\Users\devuser\Documents\Github\Base_Framework\Base\BackOffice\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Dialogs\Storages.cshtml"
               }
            
            #line default
            #line hidden
WriteLiteral("        </div>\r\n    </div>\r\n</div>\r\n");

        }
    }
}
#pragma warning restore 1591
