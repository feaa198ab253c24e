namespace ASP
{
    using System;
    using System.Linq;
    using System.Web;
    using Evvitor;
    using Evvitor.Base.WebUtilities;

[System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
[System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/TreeList.cshtml")]
public class _Areas_BasePlugin_Views_Facet_TreeList_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken>
{
    public _Areas_BasePlugin_Views_Facet_TreeList_cshtml()
    {
    }
    public override void Execute()
    {

WriteLiteral("\r\n");

            
              var groupItems = Model.FacetView.DataSource.GetGroups(Model).Select(r => r.Group).SelectMany(g => g.OrderedItems).Select(i => new { Key = i.Key, Name = i.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage) }).SerializeToJson(Model.Role, Model);
            
            
WriteLiteral("\r\n<div");

WriteLiteral(" class=\"PZ-Facet-Container\"");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 705), Tuple.Create("\"", 772)
, Tuple.Create(Tuple.Create("", 715), Tuple.Create("init(\'", 715), true)
, Tuple.Create(Tuple.Create("", 721), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
, 721), false)
, Tuple.Create(Tuple.Create("", 748), Tuple.Create("\',", 748), true)
, Tuple.Create(Tuple.Create(" ", 750), Tuple.Create("\'", 751), true)
, Tuple.Create(Tuple.Create("", 752), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
, 752), false)
, Tuple.Create(Tuple.Create("", 770), Tuple.Create("\')", 770), true)
);

WriteLiteral(">\r\n    <pz-toolbar");

WriteLiteral(" ng-if=\"!isInModal\"");

WriteLiteral(" filter=\"{{FacetViewTypeName}}\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 841), Tuple.Create("\"", 872)
, Tuple.Create(Tuple.Create("", 854), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
, 854), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 873), Tuple.Create("\"", 917)
            , Tuple.Create(Tuple.Create("", 890), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
, 890), false)
);

WriteLiteral(">\r\n    </pz-toolbar>\r\n\r\n    <pz-insert-panel");

WriteLiteral(" ng-if=\"!isInModal\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 981), Tuple.Create("\"", 1012)
        , Tuple.Create(Tuple.Create("", 994), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
, 994), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 1013), Tuple.Create("\"", 1057)
            , Tuple.Create(Tuple.Create("", 1030), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
                                                                                     , 1030), false)
);

WriteLiteral(" register-context-key-change-listener>\r\n    </pz-insert-panel>\r\n\r\n    ");

WriteLiteral("\r\n\r\n    <div");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable\"");

WriteLiteral(" pz-loading");

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 1357), Tuple.Create("\"", 1403)
            , Tuple.Create(Tuple.Create("", 1374), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
                                                                                                  , 1374), false)
);

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 1404), Tuple.Create("\"", 1435)
                                                                                          , Tuple.Create(Tuple.Create("", 1417), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
, 1417), false)
);

WriteLiteral("><span");

WriteLiteral(" class=\"PZ-MainContent-ViewNotAvailable-Text\"");

WriteLiteral(">");

        Write(System.Web.LocalizationHelpers.Localize("Loading"));

WriteLiteral("<div");

WriteLiteral(" class=\"PZ-Loading-Icon\"");

WriteLiteral("></div></span></div>\r\n    <tree-grid");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 1575), Tuple.Create("\"", 1606)
                   , Tuple.Create(Tuple.Create("", 1588), Tuple.Create<System.Object, System.Int32>(ViewBag.FacetName
, 1588), false)
);

WriteAttribute("facet-view-key", Tuple.Create("\r\n               facet-view-key=\"", 1607), Tuple.Create("\"", 1667)
            , Tuple.Create(Tuple.Create("", 1640), Tuple.Create<System.Object, System.Int32>(ViewBag.ViewDefinitionName
                                                                       , 1640), false)
);

WriteLiteral("\r\n               class=\"PZ-MainContent-Inner-Container PZ-MainContent-Scroll pz-printabl" +
"e-content\"");

WriteLiteral("\r\n               tree-data=\"treeData\"");

WriteLiteral("\r\n               tree-control=\"treeControl\"");

WriteLiteral("\r\n               tree-properties=\"treeProperties\"");

WriteLiteral("\r\n               initial-id=\"initialId\"");

WriteAttribute("template-url", Tuple.Create("\r\n               template-url=\"", 1934), Tuple.Create("\"", 2128)
, Tuple.Create(Tuple.Create("", 1965), Tuple.Create<System.Object, System.Int32>(ViewContext.Url("~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Facet/TreeListTemplate/" + Model.Facet.Type.Name + "." + Model.FacetView.Key + ".html", null)
, 1965), false)
);

WriteAttribute("col-defs", Tuple.Create("\r\n               col-defs=\"", 2129), Tuple.Create("\"", 2161)
                     , Tuple.Create(Tuple.Create("", 2156), Tuple.Create<System.Object, System.Int32>(groupItems
, 2156), false)
);

WriteLiteral("\r\n               expand-on=\"__Info.Id\"");

WriteLiteral("\r\n                      ");

WriteLiteral(@"
               icon-leaf=""icon-none""
               icon-expand=""icon-collapsed""
               icon-collapse=""icon-expanded""
               icon-loading=""icon-loading""
               can-select=""canSelect(branch)""
               on-select=""onTreeElementSelection(branch)""
               on-name-cell-click=""onNameCellClick(branch)""
               on-expand=""onExpand(branch)""
               on-collapse=""onCollapse(branch)""
               tree-grid-save-state>
    </tree-grid>
</div>");

}
}
}
