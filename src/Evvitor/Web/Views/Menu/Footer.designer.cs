#pragma warning disable 1591

namespace Evvitor.Web.Views.Menu
{
    using Evvitor.Web.Interfaces;
    using System;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    using Evvitor.Web.Models;
    using Evvitor.Web.Models.Menu;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Views/Menu/Footer.cshtml")]
    public partial class Footer : System.Web.Mvc.WebViewPage<MenuModel>
    {
public Footer()
        {
        }
        public override void Execute()
        {

Layout = null;

WriteLiteral("\r\n\r\n<script");

WriteLiteral(" type=\"text/javascript\"");

WriteLiteral(">\r\n");

WriteLiteral("    ");

            
            #line 10 "..\..\Views\Menu\Footer.cshtml"
Write(Html.Raw(Model.InitializeScript));

            
            #line default
            #line hidden
WriteLiteral("\r\n</script>\r\n\r\n<div");

WriteLiteral(" id=\"FooterBar\"");

WriteLiteral(" class=\"FooterBar\"");

WriteLiteral(">\r\n");

            
            #line 13 "..\..\Views\Menu\Footer.cshtml"
    
            
            #line default
            #line hidden
            
            #line 13 "..\..\Views\Menu\Footer.cshtml"
     foreach (IMenuItem item in Model.Items)
    {

            
            #line default
            #line hidden
WriteLiteral("        <div");

WriteAttribute("class", Tuple.Create(" class=\"", 254), Tuple.Create("\"", 276)
, Tuple.Create(Tuple.Create("", 262), Tuple.Create<System.Object, System.Int32>(item.CssClass
            
            #line 15 "..\..\Views\Menu\Footer.cshtml"
, 262), false)
);

WriteLiteral(">\r\n");

            
            #line 16 "..\..\Views\Menu\Footer.cshtml"
                     switch (item.Type)
                    {
                        case MenuItemType.Button:

            
            #line default
            #line hidden
WriteLiteral("        <div");

WriteLiteral(" data-pz-url=\"");

            
            #line 18 "..\..\Views\Menu\Footer.cshtml"
          Write(Model.ParentViewContext.Url(item.UrlFormat, null));

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-pz-action=\"");

            
            #line 18 "..\..\Views\Menu\Footer.cshtml"
                                                               Write(item.ActionType);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-pz-canexecute=\"");

            
            #line 18 "..\..\Views\Menu\Footer.cshtml"
                                                                                            Write(item.CanExecuteScript);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-win-voice=\"{ phrase: \'");

            
            #line 18 "..\..\Views\Menu\Footer.cshtml"
                                                                                                                             Write(item.TitleKey.Localize());

            
            #line default
            #line hidden
WriteLiteral("\' }\"");

WriteLiteral(">\r\n");

WriteLiteral("            <span");

WriteAttribute("class", Tuple.Create(" class=\"", 606), Tuple.Create("\"", 628)
, Tuple.Create(Tuple.Create("", 614), Tuple.Create<System.Object, System.Int32>(item.TitleKey
            
            #line 19 "..\..\Views\Menu\Footer.cshtml"
, 614), false)
);

WriteAttribute("title", Tuple.Create(" title=\"", 629), Tuple.Create("\"", 668)
, Tuple.Create(Tuple.Create("", 637), Tuple.Create<System.Object, System.Int32>(item.DescriptionKey.Localize()
            
            #line 19 "..\..\Views\Menu\Footer.cshtml"
                                                                        , 637), false)
);

WriteLiteral(">");

            
            #line 19 "..\..\Views\Menu\Footer.cshtml"
                                                                                                               Write(item.TitleKey.Localize());

            
            #line default
            #line hidden
WriteLiteral("</span>\r\n        </div>\r\n");

            
            #line 21 "..\..\Views\Menu\Footer.cshtml"
                            break;

                        case MenuItemType.Label:

            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteAttribute("title", Tuple.Create(" title=\"", 1021), Tuple.Create("\"", 1060)
, Tuple.Create(Tuple.Create("", 1029), Tuple.Create<System.Object, System.Int32>(item.DescriptionKey.Localize()
            
            #line 23 "..\..\Views\Menu\Footer.cshtml"
                                                                        , 1029), false)
);

WriteLiteral(">");

            
            #line 23 "..\..\Views\Menu\Footer.cshtml"
                                                                                                               Write(item.TitleKey.Localize());

            
            #line default
            #line hidden
WriteLiteral("</span>\r\n");

            
            #line 24 "..\..\Views\Menu\Footer.cshtml"
                    break;
                    }

            
            #line default
            #line hidden
WriteLiteral("        </div>\r\n");

            
            #line 26 "..\..\Views\Menu\Footer.cshtml"
    }

            
            #line default
            #line hidden
WriteLiteral("</div>\r\n<div");

WriteLiteral(" id=\"FooterBarPlaceholder\"");

WriteLiteral(" class=\"FooterBarPlaceholder\"");

WriteLiteral(">\r\n</div>");

        }
    }
}
#pragma warning restore 1591
