namespace ASP
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using Evvitor;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.WebUtilities;

    [System.CodeDom.Compiler.GeneratedCode("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Facet/TreeListTemplate.cshtml")]
    public class _Areas_BasePlugin_Views_Facet_TreeListTemplate_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken>
    {
        public _Areas_BasePlugin_Views_Facet_TreeListTemplate_cshtml()
        {
        }

        public override void Execute() {
WriteLiteral("\r\n");

   
    StorageContext storageContext = WebApplication.Current.StorageContext;
    ApplicationLayerStorage storage = storageContext.Storage; 
    // get all view items of the facet view
    List<GroupDefinition> groups = Model.FacetView.DataSource.GetGroups(Model).Select(r => r.Group).ToList();
    List<GroupItem> items = groups.SelectMany(g => g.OrderedItems).ToList();
    bool name = false;


WriteLiteral("\r\n\r\n<div");

WriteLiteral(" id=\"pzTreeList\"");

WriteAttribute("style", Tuple.Create(" style=\"", 833), Tuple.Create("\"", 905)
    
    #line 14 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create("", 841), Tuple.Create<System.Object, System.Int32>(items.Count == 1 ? "overflow-x: auto; overflow-y: auto;" : ""
        
        #line default
        #line hidden
, 841), false)
);

WriteLiteral(">\r\n    <!--<span>{{tree_rows | debug}}</span>-->\r\n    <!--  table-bordered table-striped removed -->\r\n    <table");

WriteLiteral(" id=\"pzTreeListTable\"");

WriteAttribute("class", Tuple.Create(" class=\"", 1039), Tuple.Create("\"", 1126)
    , Tuple.Create(Tuple.Create("", 1047), Tuple.Create("table", 1047), true)
    , Tuple.Create(Tuple.Create(" ", 1052), Tuple.Create("tree-grid", 1053), true)
    , Tuple.Create(Tuple.Create(" ", 1062), Tuple.Create("PZ-TreeGrid", 1063), true)
    
    #line 16 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create(" ", 1074), Tuple.Create<System.Object, System.Int32>(items.Count == 1 ? "tree-grid-single-column" : ""
        
        #line default
        #line hidden
, 1075), false)
);

WriteLiteral("  ");

   Write(items.Count > 1 ? "tree-grid-resize-columns" : "");

WriteLiteral(" data-pz-check-top style=\"");

   Write(items.Count > 1 ? "width: inherit;" : "width: 100%;");

WriteLiteral("\">\r\n");

    
    #line 17 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
     if (items.Count > 1)
    {

#line default
#line hidden
WriteLiteral("            <thead");

WriteLiteral(" class=\"text-primary\"");

WriteLiteral(">\r\n");

    
    #line 19 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
             if (items.Count > 1)
            {

#line default
#line hidden
WriteLiteral("                    <tr>\r\n");

    
    #line 21 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                         foreach (GroupItem item in items)
                        {
                            int minWidth = item.MinWidth;
                            int maxWidth = item.MaxWidth;
                            int width = 0;
                            if (item.Width > 0)
                            {
                                width = item.Width;
                            }
                            else if (minWidth > 0 && maxWidth > 0)
                            {
                                if (minWidth == maxWidth)
                                {
                                    width = minWidth;
                                }
                                else
                                {
                                    width = minWidth + System.Math.Abs((maxWidth - minWidth) / 2);
                                }
                            }
                            else if (minWidth > 0 || maxWidth > 0)
                            {
                                width = System.Math.Max(minWidth, maxWidth);
                            }

#line default
#line hidden
WriteLiteral("                            <th");

WriteAttribute("style", Tuple.Create(" style=\"", 2598), Tuple.Create("\"", 2765)
    
    #line 45 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create(" ", 2606), Tuple.Create<System.Object, System.Int32>(maxWidth > 0 ? "max-width: " + maxWidth + "px;" : ""
        
        #line default
        #line hidden
, 2607), false)
, Tuple.Create(Tuple.Create(" ", 2662), Tuple.Create<System.Object, System.Int32>(minWidth > 0 ? "min-width: " + minWidth + "px;" : ""
        
        #line default
        #line hidden
, 2663), false)
, Tuple.Create(Tuple.Create(" ", 2718), Tuple.Create<System.Object, System.Int32>(width > 0 ? "width: " + width + "px;" : ""
        
        #line default
        #line hidden
, 2719), false)
, Tuple.Create(Tuple.Create(" ", 2764), Tuple.Create("", 2764), true)
);

WriteLiteral(" data-init-width=\"");

WriteLiteral(" ");

   Write(width > 0 ? width : 0);

WriteLiteral(" \"");

WriteLiteral(">");

    
    #line 45 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                                                                                                                                                              Write(item.GetLocalizedDisplayName(storage));

#line default
#line hidden
WriteLiteral("</th>\r\n");

    
    #line 46 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                        }

#line default
#line hidden
WriteLiteral("                    </tr>\r\n");

    
    #line 48 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
            }

#line default
#line hidden
WriteLiteral("            </thead>\r\n");

    
    #line 50 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
    }
    else
    {

#line default
#line hidden
WriteLiteral("            <!-- tree-grid: no header-->\r\n");

    
    #line 53 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
    }

#line default
#line hidden
WriteLiteral("\r\n\r\n        <tbody>\r\n            <tr");

WriteLiteral(" ng-repeat=\"row in tree_rows | filter:{visible:true} track by row.branch.uid\"");

WriteLiteral("\r\n                ng-class=\"{ \'active PZ-TreeGrid-Selected\' : row.branch.selected, " +
"\'PZ-TreeGrid-NotSelectable\' : !can_select_branch(row.branch) }\"");

WriteLiteral("\r\n                class=\"tree-grid-row {{ \'level-\' +  row.level }}\"");

WriteLiteral(" ng-click=\"user_clicks_branch(row.branch, $element)\"");

WriteLiteral(" ng-if=\"row.branch.isVisible\"");

WriteLiteral(">\r\n");

    
    #line 62 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                
     foreach (GroupDefinition g in groups)
    {
        foreach (GroupItem item in g.OrderedItems)
        {
            if (!name)
            {

#line default
#line hidden
WriteLiteral("                <td");

WriteLiteral(" class=\"text-primary PZ-TreeGrid-Selectable\"");

WriteLiteral(">\r\n                    <a");

WriteLiteral(" class=\"indented PZ-TreeGrid-Icon-Anchor\"");

WriteLiteral(">\r\n                        <i");

WriteLiteral(" ng-class=\"row.tree_icon\"");

WriteLiteral(" ng-click=\"row.branch.expanded = !row.branch.expanded\"");

WriteLiteral(" class=\"indented tree-icon\"");

WriteLiteral("></i>\r\n                    </a>\r\n                    <span");

WriteLiteral(" class=\"PZ-TreeGrid-MultiSelect indented\"");

WriteLiteral(" ng-if=\"treeMultiSelect\"");

WriteLiteral(">\r\n                        <input");

WriteLiteral(" type=\"checkbox\"");

WriteLiteral(" ng-change=\"multiSelectBranch(row.branch)\"");

WriteLiteral(" ng-model=\"row.branch.multiSelected\"");

WriteLiteral(" />\r\n                        <span");

WriteLiteral(" class=\"checkbox\"");

WriteLiteral(">\r\n                            <i");

WriteLiteral(" class=\"glyphicon glyphicon-ok\"");

WriteLiteral("></i>\r\n                        </span>\r\n                    </span>\r\n              " +
"      <div");

WriteLiteral(" class=\"first indented\"");

WriteLiteral(" pz-set-css-value");

WriteLiteral(" css-property=\"border-left-color\"");

WriteLiteral(" css-value=\"{{row.branch.GetInfo(facetName, facetViewKey).TypeColor}}\"");

WriteLiteral(">\r\n");

    
    #line 85 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                         if (item is ApplicationAttribute && item.Key == "Name")
                        {
                        

#line default
#line hidden
WriteLiteral("                            <span");

WriteLiteral(" class=\"tree-label PZ-TreeGrid-NamingCell PZ-TreeGrid-Text\"");

WriteLiteral(">{{row.branch.GetInfo(facetName, facetViewKey).Name}}</span>\r\n");

    
    #line 87 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                        }
                        else
                        {
                           

#line default
#line hidden
WriteLiteral("                            <span");

WriteLiteral(" class=\"tree-label PZ-TreeGrid-NamingCell PZ-TreeGrid-Text\"");

WriteLiteral(">{{row.branch[\'");

    
    #line 89 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                                                       Write(item.Key);

#line default
#line hidden
WriteLiteral("\']}}</span>\r\n");

    
    #line 90 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                        }

#line default
#line hidden
WriteLiteral("\r\n                    </div>\r\n                </td>\r\n");

    
    #line 93 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"

                name = true;
            }
            else
            {

#line default
#line hidden
WriteLiteral("            <td");

WriteLiteral(" class=\"PZ-TreeGrid-Selectable\"");

WriteLiteral(">\r\n");

WriteLiteral("\r\n");

    
    #line 99 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                     if (item is ApplicationAttribute && item.Key == "Type")
                    {

#line default
#line hidden
WriteLiteral("                    <span");

WriteLiteral(" class=\"PZ-TreeGrid-Text\"");

WriteLiteral(">{{row.branch[\'");

    
    #line 101 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                                          Write(item.Key);

#line default
#line hidden
WriteLiteral("\'].DisplayName}}</span>\r\n");

    
    #line 102 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                    }
                    else if (item is ApplicationAttribute && item.Key == "Name")
                    {

#line default
#line hidden
WriteLiteral("                    <span");

WriteLiteral(" class=\"PZ-TreeGrid-Text\"");

WriteLiteral(">{{row.branch.GetInfo(facetName, facetViewKey).Name}}</span>\r\n");

    
    #line 105 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                    }
                    else
                    {
                        IAttributeType type;
                        if (item is Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute && storageContext.Method.AttributeTypes.TryGetValue(item.Key, out type)
                            && type.DataType == AttributeDataType.SelectionValue)
                        {

#line default
#line hidden
WriteLiteral("                    <span");

WriteLiteral(" class=\"PZ-TreeGrid-Text\"");

WriteLiteral(" pz-localize-selection-value");

WriteLiteral(" tree-properties=\"treeProperties\"");

WriteAttribute("attribute-key", Tuple.Create(" attribute-key=\"", 6259), Tuple.Create("\"", 6284)
    
    #line 108 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create("", 6275), Tuple.Create<System.Object, System.Int32>(item.Key
        
        #line default
        #line hidden
, 6275), false)
);

WriteAttribute("selection-value-key", Tuple.Create(" selection-value-key=\"", 6285), Tuple.Create("\"", 6336)
, Tuple.Create(Tuple.Create("", 6307), Tuple.Create("{{row.branch[\'", 6307), true)
    
    #line 108 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create("", 6321), Tuple.Create<System.Object, System.Int32>(item.Key
        
        #line default
        #line hidden
, 6321), false)
, Tuple.Create(Tuple.Create("", 6332), Tuple.Create("\']}}", 6332), true)
);

WriteLiteral("></span>\r\n");

    
    #line 109 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                        }
                        else if (item is Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute && storageContext.Method.AttributeTypes.TryGetValue(item.Key, out type)
                            && type.DataType == AttributeDataType.MultiSelectionValue)
                        {

#line default
#line hidden
WriteLiteral("                    <span");

WriteLiteral(" class=\"PZ-TreeGrid-Text\"");

WriteLiteral(" pz-localize-selection-values");

WriteLiteral(" tree-properties=\"treeProperties\"");

WriteAttribute("attribute-key", Tuple.Create(" attribute-key=\"", 6737), Tuple.Create("\"", 6762)
    
    #line 112 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create("", 6753), Tuple.Create<System.Object, System.Int32>(item.Key
        
        #line default
        #line hidden
, 6753), false)
);

WriteAttribute("selection-value-keys", Tuple.Create(" selection-value-keys=\"", 6763), Tuple.Create("\"", 6815)
, Tuple.Create(Tuple.Create("", 6786), Tuple.Create("{{row.branch[\'", 6786), true)
    
    #line 112 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create("", 6800), Tuple.Create<System.Object, System.Int32>(item.Key
        
        #line default
        #line hidden
, 6800), false)
, Tuple.Create(Tuple.Create("", 6811), Tuple.Create("\']}}", 6811), true)
);

WriteLiteral("></span>\r\n");

    
    #line 113 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                        }
                        else if (item is Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedContextBase)
                        {

#line default
#line hidden
WriteLiteral("                    <span");

WriteLiteral(" class=\"PZ-TreeGrid-Text\"");

WriteAttribute("ng-repeat", Tuple.Create(" ng-repeat=\"", 7022), Tuple.Create("\"", 7086)
, Tuple.Create(Tuple.Create("", 7034), Tuple.Create("relatedItem", 7034), true)
, Tuple.Create(Tuple.Create(" ", 7045), Tuple.Create("in", 7046), true)
, Tuple.Create(Tuple.Create(" ", 7048), Tuple.Create("row.branch[\'", 7049), true)
    
    #line 114 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
, Tuple.Create(Tuple.Create("", 7061), Tuple.Create<System.Object, System.Int32>(item.Key
        
        #line default
        #line hidden
, 7061), false)
, Tuple.Create(Tuple.Create("", 7072), Tuple.Create("\'].ItemsSource", 7072), true)
);

WriteLiteral(">{{relatedItem.Title}}<span");

WriteLiteral(" ng-if=\"!$last\"");

WriteLiteral(">,&nbsp;</span></span>\r\n");

    
    #line 115 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                        }
                        else
                        {
                        

#line default
#line hidden
WriteLiteral("                    <span");

WriteLiteral(" class=\"PZ-TreeGrid-Text\"");

WriteLiteral(">{{row.branch[\'");

    
    #line 117 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                                              Write(item.Key);

#line default
#line hidden
WriteLiteral("\']}}</span>\r\n");

    
    #line 118 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
                        }
                    }

#line default
#line hidden
WriteLiteral("\r\n            </td>\r\n");

    
    #line 120 "..\..\Areas\BasePlugin\Views\Facet\TreeListTemplate.cshtml"
            }
        }
    }

#line default
#line hidden
WriteLiteral("            </tr>\r\n        </tbody>\r\n    </table>\r\n</div>");

        }
    }
}
