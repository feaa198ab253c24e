#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Helpers;
    using System.Web.Mvc;
    using System.Web.Mvc.Ajax;
    using System.Web.Mvc.Html;
    using System.Web.Routing;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.WebPages;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Rendering;
    using Evvitor.Web.Plugin.Base;
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin;
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/List.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_List_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet>
    {
public _Areas_BasePlugin_Views_Facet_List_cshtml()
        {
        }
public override void Execute()
{
WriteLiteral("<div");

WriteLiteral(" class=\"PZ-List\"");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 90), Tuple.Create("\"", 157)
, Tuple.Create(Tuple.Create("", 100), Tuple.Create("init(\'", 100), true)
, Tuple.Create(Tuple.Create("", 106), Tuple.Create<System.Object, System.Int32>(
#line 3 "..\..\..\Tenant\Areas\BasePlugin\Views\Facet\List.cshtml"
  ViewBag.ViewDefinitionName

#line default
#line hidden
, 106), false)
, Tuple.Create(Tuple.Create("", 133), Tuple.Create("\',", 133), true)
, Tuple.Create(Tuple.Create(" ", 135), Tuple.Create("\'", 136), true)
, Tuple.Create(Tuple.Create("", 137), Tuple.Create<System.Object, System.Int32>(
#line 3 "..\..\..\Tenant\Areas\BasePlugin\Views\Facet\List.cshtml"
  ViewBag.FacetName

#line default
#line hidden
, 137), false)
, Tuple.Create(Tuple.Create("", 155), Tuple.Create("\')", 155), true));

WriteLiteral(">\r\n\r\n    <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loaded");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 221), Tuple.Create("\"", 267)
, Tuple.Create(Tuple.Create("", 238), Tuple.Create<System.Object, System.Int32>(
#line 5 "..\..\..\Tenant\Areas\BasePlugin\Views\Facet\List.cshtml"
                                      ViewBag.ViewDefinitionName

#line default
#line hidden
, 238), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 268), Tuple.Create("\"", 299)
, Tuple.Create(Tuple.Create("", 281), Tuple.Create<System.Object, System.Int32>(
#line 5 "..\..\..\Tenant\Areas\BasePlugin\Views\Facet\List.cshtml"
                                                                          ViewBag.FacetName

#line default
#line hidden
, 281), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");

#line 7 "..\..\..\Tenant\Areas\BasePlugin\Views\Facet\List.cshtml"
                                                                                                                                Write(LocalizationHelpers.Localize("ViewNotAvailable"));

#line default
#line hidden

WriteLiteral("</span></div>\r\n    <div");

WriteLiteral(" ng-if=\"viewAvailable == true\"");

WriteLiteral(">\r\n        <ul>\r\n            <li");

WriteLiteral(" ng-repeat=\"item in data\"");

WriteLiteral(">\r\n                <span");

WriteLiteral(" class=\"PZ-ListItem-Title\"");

WriteLiteral(" data-pz-url=\"{{getUrl( \'~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Fa" +
"cet/Index/{id}.html#/goto/\' + (clickTargetFacetViewKey || \'");
    
#line 10 "..\..\..\Tenant\Areas\BasePlugin\Views\Facet\List.cshtml"
Write(Model.Type.DefaultView.Key.ToLower());

#line default
#line hidden
WriteLiteral("\') + \'/\' + item.__Info.Id)}}\"");

WriteLiteral(" data-pz-action=\"Navigate\"");

WriteLiteral(">{{item[\'AT_NAME\']}}</span>\r\n                <div");

WriteLiteral(" ng-repeat=\"property in properties\"");

WriteLiteral(">\r\n                    <div");

WriteLiteral(" ng-if=\"property.field != \'AT_NAME\'\"");

WriteLiteral(" class=\"PZ-ListItem-KeyValue-Container\"");

WriteLiteral(">\r\n                        <span");

WriteLiteral(" class=\"PZ-ListItem-Key\"");

WriteLiteral(">{{property.displayName}}:</span>\r\n                        <span ng-switch");

WriteLiteral(" on=\"property.type\"");

WriteLiteral(">\r\n                            <span");

WriteLiteral(" ng-switch-when=\"related\"");

WriteLiteral(">\r\n                                <span");

WriteLiteral(" ng-repeat=\"relatedItem in item[property.field].ItemsSource\"");

WriteLiteral(" class=\"PZ-ListItem-Value\"");

WriteLiteral(">\r\n                                    {{relatedItem.Title}}<span");

WriteLiteral(" ng-if=\"!$last\"");

WriteLiteral(">,&nbsp;</span>\r\n                                </span>\r\n                            </span" +
">\r\n                            <span");

WriteLiteral(" ng-switch-when=\"date\"");

WriteLiteral(" class=\"PZ-ListItem-Value\"");

WriteLiteral(">{{item[property.field] | dynFilter:property.cellFilter}}</span>\r\n                " +
"            <span ng-switch-default");

WriteLiteral(" class=\"PZ-ListItem-Value\"");

WriteLiteral(">{{item[property.field]}}</span>\r\n                        </span>\r\n                 " +
"   </div>\r\n                </div>\r\n            </li>\r\n        </ul>\r\n        <div");

WriteLiteral(" ng-if=\"data == null || data.length == 0\"");

WriteLiteral(">\r\n            <span>");

#line 48 "..\..\..\Tenant\Areas\BasePlugin\Views\Facet\List.cshtml"
             Write(LocalizationHelpers.Localize("ItemNotAvailable"));

#line default
#line hidden

WriteLiteral("</span>\r\n        </div>\r\n    </div>\r\n\r\n</div>");
}
    }
}
#pragma warning restore 1591
