#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.Linq;
    using System.Security.Claims;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Optimization;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using Microsoft.Owin.Security;
    using RazorGenerator.Mvc;
    using Evvitor.Web.Models.Auth;

    
    #line 1 "..\..\Views\Auth\Select.cshtml"
    using Microsoft.Owin;
    
    #line default
    #line hidden
    
    #line 2 "..\..\Views\Auth\Select.cshtml"
    
    #line default
    #line hidden
    
    #line 7 "..\..\Views\Auth\Select.cshtml"
    using Evvitor.Base.Framework.Security;
    
    #line default
    #line hidden
    
    #line 8 "..\..\Views\Auth\Select.cshtml"
    using Evvitor.Base.WebUtilities;
    
    #line default
    #line hidden
    
    #line 6 "..\..\Views\Auth\Select.cshtml"
    
    #line default
    #line hidden
    
    #line 3 "..\..\Views\Auth\Select.cshtml"
    
    #line default
    #line hidden
    
    #line 5 "..\..\Views\Auth\Select.cshtml"
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Auth/Select.cshtml")]
    public class _Views_Auth_Select_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Web.Models.Auth.SelectModel>
    {
        public _Views_Auth_Select_cshtml()
        {
        }
        public override void Execute()
        {
            
            #line 14 "..\..\Views\Auth\Select.cshtml"
  
    Layout = "~/Views/Shared/_Dialogs.cshtml";

    var copyright = string.Format("Copyright © {0} {1}.", DateTime.Now.Year, "Minofen GmbH");


            WriteLiteral("\r\n<div");

            WriteLiteral(" style=\"margin-right: auto; margin-left: auto; margin-top: 150px; width: 900px;\"");

            WriteLiteral(">\r\n    <div");

            WriteLiteral(" align=\"center\"");

            WriteLiteral(">\r\n        <img");

            WriteAttribute("src", Tuple.Create(" src=\"", 323), Tuple.Create("\"", 358)
            
            #line 19 "..\..\Views\Auth\Select.cshtml"
, Tuple.Create(Tuple.Create("", 329), Tuple.Create<System.Object, System.Int32>(Href("~/Images/Evvitor_Logo_Blau.png")
            
            #line default
            #line hidden
, 329), false)
);

            WriteLiteral(" class=\"PZ-StartPage-Logo\"");

            WriteLiteral(" style=\"width: 240px;\"");

            WriteLiteral(" />\r\n");

            
            #line 20 "..\..\Views\Auth\Select.cshtml"
        if (Model != null && Model.Count() > 0)
        {
            
            #line default
            #line hidden
            WriteLiteral("            <div");

            WriteLiteral(" class=\"PZ-Home-Zone-Title\"");

            WriteLiteral(">\r\n                <h3>");

            
            #line 23 "..\..\Views\Auth\Select.cshtml"
               Write(LocalizationHelpers.Localize("FacetType.AuthProviders"));

            
            #line default
            #line hidden
            WriteLiteral("</h3>\r\n            </div>\r\n");

            WriteLiteral("            <div");

            WriteLiteral(" class=\"PZ-Home-Zone\"");

            WriteLiteral(" style=\"text-align: center;\"");

            WriteLiteral(">\r\n");

            
            #line 27 "..\..\Views\Auth\Select.cshtml"
                
            
            #line default
            #line hidden
            
            #line 27 "..\..\Views\Auth\Select.cshtml"
                 foreach (var provider in Model)
                {                        
                    var navUrl = string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/Auth/Custom/{0}", provider.Id);
                    var imgUrl = string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/Auth/Icon/{0}", provider.Id);
                    var title = string.IsNullOrWhiteSpace(provider.DisplayName) ? (provider.Id ?? "?") : (provider.DisplayName ?? "?");
                
            
            #line default
            #line hidden
            WriteLiteral("                    <div");

            WriteLiteral(" class=\"PZ-LinkTile metro-1x1\"");

            WriteLiteral(" style=\"float: none; display: inline-block;\"");

            WriteLiteral(" data-pz-url=\"");

            
            #line 34 "..\..\Views\Auth\Select.cshtml"
                                          Write(LayoutHelpers.Url(ViewBag.ParentViewContext, navUrl));

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-pz-action=\"Navigate\"");

            WriteLiteral(">\r\n                        <div>\r\n");

            
            #line 36 "..\..\Views\Auth\Select.cshtml"
                            
            
            #line default
            #line hidden
            
            #line 36 "..\..\Views\Auth\Select.cshtml"
                              
                                if (!string.IsNullOrWhiteSpace(imgUrl))
                                {
                                
            
            #line default
            #line hidden
            WriteLiteral("                                <img");

            WriteLiteral(" class=\"PZ-LinkTile-Image\"");

            WriteAttribute("alt", Tuple.Create(" alt=\"", 1521), Tuple.Create("\"", 1539)
            
            #line 38 "..\..\Views\Auth\Select.cshtml"
                   , Tuple.Create(Tuple.Create("", 1527), Tuple.Create<System.Object, System.Int32>(title
            
            #line default
            #line hidden
, 1527), false)
);

            WriteAttribute("src", Tuple.Create(" src=\"", 1540), Tuple.Create("\"", 1601)
            
            #line 38 "..\..\Views\Auth\Select.cshtml"
                                   , Tuple.Create(Tuple.Create("", 1546), Tuple.Create<System.Object, System.Int32>(LayoutHelpers.Url(ViewBag.ParentViewContext, imgUrl)
            
            #line default
            #line hidden
, 1546), false)
);

            WriteLiteral(" />\r\n");

            
            #line 39 "..\..\Views\Auth\Select.cshtml"
                                }
                            
            
            #line default
            #line hidden
            WriteLiteral("                            <div");

            WriteLiteral(" class=\"PZ-LinkTile-Title\"");

            WriteAttribute("title", Tuple.Create(" title=\"", 1696), Tuple.Create("\"", 1726)
            
            #line 40 "..\..\Views\Auth\Select.cshtml"
                   , Tuple.Create(Tuple.Create("", 1704), Tuple.Create<System.Object, System.Int32>(provider.ShortDescription
            
            #line default
            #line hidden
, 1704), false)
);

            WriteLiteral(">");

            
            #line 40 "..\..\Views\Auth\Select.cshtml"
                                                                           Write(title);

            
            #line default
            #line hidden
            WriteLiteral("</div>\r\n                        </div>\r\n                    </div>\r\n");

            
            #line 43 "..\..\Views\Auth\Select.cshtml"
                }
                
            
            #line default
            #line hidden
            WriteLiteral("            </div>\r\n");

            
            #line 45 "..\..\Views\Auth\Select.cshtml"
            if (Model.IsUnauthorized)
            {
            
            #line default
            #line hidden
            WriteLiteral("            <div");

            WriteLiteral(" class=\"PZ-Login PZ-Login-Warning\"");

            WriteLiteral(">\r\n                <span");

            WriteLiteral(" class=\"PZ-Login-Text\"");

            WriteLiteral(">");

            
            #line 47 "..\..\Views\Auth\Select.cshtml"
                                                                    Write(!string.IsNullOrWhiteSpace(Model.LoginFailureRemark) ? Model.LoginFailureRemark : LocalizationHelpers.Localize("UnAuthorizedDesc"));

            
            #line default
            #line hidden
            WriteLiteral("</span>\r\n            </div>\r\n");

            
            #line 49 "..\..\Views\Auth\Select.cshtml"
            }                
            
            #line default
            #line hidden
            WriteLiteral("            <div");

            WriteLiteral(" style=\"display:none\"");

            WriteLiteral(" data-pz-browser-support=\"warning\"");

            WriteLiteral(" class=\"PZ-Login PZ-Login-Warning\"");

            WriteLiteral(">\r\n                <span");

            WriteLiteral(" class=\"PZ-Login-Text\"");

            WriteLiteral(">");

            
            #line 50 "..\..\Views\Auth\Select.cshtml"
                                                                                                                                                                                                                                                                     Write(LocalizationHelpers.Localize("BrowserPartiallySupported"));

            
            #line default
            #line hidden
            WriteLiteral("</span>\r\n            </div>\r\n");

            WriteLiteral("            <div");

            WriteLiteral(" style=\"display:none\"");

            WriteLiteral(" data-pz-browser-support=\"error\"");

            WriteLiteral(" class=\"PZ-Login PZ-Login-Error\"");

            WriteLiteral(">\r\n                <span");

            WriteLiteral(" class=\"PZ-Login-Text\"");

            WriteLiteral(">");

            
            #line 52 "..\..\Views\Auth\Select.cshtml"
                                                                                                                                                                                                                                                     Write(LocalizationHelpers.Localize("BrowserNotSupported"));

            
            #line default
            #line hidden
            WriteLiteral("</span>\r\n            </div>\r\n");

            WriteLiteral("            <div");

            WriteLiteral(" data-pz-browser-support=\"warning\"");

            WriteLiteral(" class=\"PZ-Login PZ-Login-Information\"");

            WriteLiteral(">\r\n                <span");

            WriteLiteral(" class=\"PZ-Login-SmallText\"");

            WriteLiteral(">");

            
            #line 54 "..\..\Views\Auth\Select.cshtml"
                                                                                                                                                                                                                                                                                                                                                     Write(LocalizationHelpers.Localize("CookieWarning"));

            
            #line default
            #line hidden
            WriteLiteral("</span>\r\n            </div>\r\n");

            
            #line 56 "..\..\Views\Auth\Select.cshtml"
        }
        else
        {
            
            #line default
            #line hidden
            WriteLiteral("            <div");

            WriteLiteral(" class=\"PZ-Login PZ-Login-Warning\"");

            WriteLiteral(">\r\n                <span");

            WriteLiteral(" class=\"PZ-Login-Text\"");

            WriteLiteral(">");

            
            #line 58 "..\..\Views\Auth\Select.cshtml"
                                                                                                                                        Write(Model != null && !string.IsNullOrWhiteSpace(Model.LoginFailureRemark) ? Model.LoginFailureRemark : LocalizationHelpers.Localize("UnAuthorizedDesc"));

            
            #line default
            #line hidden
            WriteLiteral("</span>\r\n            </div>\r\n");

            
            #line 60 "..\..\Views\Auth\Select.cshtml"
        }
        
            
            #line default
            #line hidden
            WriteLiteral("        <div");

            WriteLiteral(" style=\"text-align: center; margin-top: 20px;\"");

            WriteLiteral(">\r\n");

            WriteLiteral("            ");

            
            #line 63 "..\..\Views\Auth\Select.cshtml"
       Write(copyright);

            
            #line default
            #line hidden
            WriteLiteral(" <a");

            WriteLiteral(" href=\"http://www.minofen.example/Impressum\"");

            WriteLiteral(" target=\"_blank\"");

            WriteLiteral(">Impressum</a>\r\n        </div>\r\n    </div>\r\n</div>");
        }
    }
}
#pragma warning restore 1591
