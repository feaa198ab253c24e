namespace ASP
{
    using System;
    using System.Linq;
    using Newtonsoft.Json; using Newtonsoft.Json.Serialization;using Evvitor.Base.Framework.Configuration;
    using Evvitor;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Web.Helpers;
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Helpers;
    
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models; 
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml")]
    public class _Areas_BasePlugin_Views_Details_RelatedContextBase_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedContextBase>
    {
        public _Areas_BasePlugin_Views_Details_RelatedContextBase_cshtml()
        {
        }
        public override void Execute()
        {
WriteLiteral("\r\n");

  
    var propertyGridModel = PropertyGridGroupModel.FromViewDictionary(ViewData);

    string format = Model.Format == DisplayFormat.Grid
        ? "PZ-Details-Full-Width"
        : string.Empty;

    var facets = (Model.OrderedRelatedFilters != null && Model.OrderedRelatedFilters.Count > 0)
        ? Model.OrderedRelatedFilters.Select(x => x.Key)
        : Enumerable.Empty<string>();

    string type = facets.FirstOrDefault() ?? string.Empty;

    string relationToLink = Model.OrderedRelationFilters != null && Model.OrderedRelationFilters.Count > 0
        ? Model.OrderedRelationFilters.First().Key
        : string.Empty;

    string dialogViewToShow = ControllerHelpers.GetDialogViewToShow(type);

    string dialogInformationClass = string.IsNullOrEmpty(dialogViewToShow)
        ? string.Empty
        : "PZ-Details-ContextElement-With-Dialog";

    var facetType = string.Empty;
    bool isHierarchical = false;

    var facet = WebApplication.Current.StorageContext.Rules.DetermineFacetByEntityType(type);

    string selectableTypes = "[";
    if (!String.IsNullOrEmpty(type) && facet != null)
    {
        foreach (
           var elementType in facet.Type.ElementTypes
          )
        {
            bool hasPureMapping = false;

            foreach (ElementMapping mapping in (elementType.Value.OrderedMappings))
            {
                if (facets.Contains(mapping.EntityTypeString))
                {
                    hasPureMapping = true;
                    break;
                }
            }

            if (hasPureMapping)
            {
                selectableTypes += "\"" + elementType.Key + "\"" + ",";
            }
        }
    }

    selectableTypes = selectableTypes.Trim(',');

    selectableTypes += "]";

    bool renderLinksEditor = !Model.HideLinks;
    bool isReadOnly = Model.ReadOnly;

    var userContext = Model as UsersContext;
    var typeRelationAttribute = Model as IRelationAttributeContext;
    var relationRelatedContext = Model as IOrderedRelatedEntitiesContext;

    AttributeTypeRef roleAttribute = userContext != null
        ? propertyGridModel.MainModel.TryGetAttributeTypeRef(userContext.RelationAttribute)
        : null;

    if (roleAttribute == null && typeRelationAttribute != null)
    {
        propertyGridModel.MainModel.TryGetAttributeTypeRef(typeRelationAttribute.RelationAttribute);
    }

    string facetViewType = string.Empty;

    var customMinRole = userContext != null ? UserUtility.ResolveRoleAttribute(userContext.MinRole) : string.Empty;

    if (facet != null)
    {
        facetType = facet.Type.Name;
        isHierarchical = facet.Type.IsHierarchical;

        facetViewType = facet?.Type?.DefaultView?.Key ?? string.Empty;
    }

    bool isDynamicFacetRelatedContext = Model is IDynamicFacetRelatedContext;

    var availableViews = isDynamicFacetRelatedContext ? Enumerable.Empty<RelatedContextBaseHelpers.AvailableView>() : RelatedContextBaseHelpers.GetAvailableViews(Model, WebApplication.Current.StorageContext, propertyGridModel.MainModel.Proxy);
    var availableViewsJson = JsonConvert.SerializeObject(availableViews, new JsonSerializerSettings {  ContractResolver = new CamelCasePropertyNamesContractResolver() } );

    string dialogConnectionItemType = "CT_EXEC_2 OT_PERS_TYPE";

    string dialogInformation =
    "{ \"facetType\":\"" + facetType + "\", \"facetViewType\":\"" + facetViewType + "\", \"dialogViewToShow\":\"" + dialogViewToShow + "\", \"itemType\": \"" + type + "\", \"connectionItemType\": \"" + relationToLink + "\", \"laneRelevantItemTypes\": \"" + dialogConnectionItemType + "\", \"title\": \"" + FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(Model, WebApplication.Current.StorageContext.Storage, null, default(CultureVariant), null) + "\", \"groupKey\": \"" + propertyGridModel.MainModel.Group.Key + "\", \"relationName\": \"" + Model.Key + "\", \"availableViews\": " + availableViewsJson + ", \"minRoleAttribute\": \"" + customMinRole + "\", \"isFacetHierarchical\": " + isHierarchical.ToString().ToLower() + ", \"isDynamicContext\": " + isDynamicFacetRelatedContext.ToString().ToLower() + ", \"selectableTypes\": " + selectableTypes + " }";

    string linksEditorInformation =
    "{ \"key\":\"" + Model.Key + "\", " +
    "\"title\":\"" + string.Empty + "\", " +
    "\"itemType\":\"" + type + "\", " +
    "\"connectionItemType\":\"" + relationToLink + "\", " +
    "\"laneRelevantItemTypes\":\"" + dialogConnectionItemType + "\", " +
    "\"render\": \"" + propertyGridModel.MainModel.Group.Key + "\", " +
    "\"facetViewKey\": \"" + (Model.FacetView ?? string.Empty) + "\" }";

    var toolTipIcon = FrameworkServicesLocalizationUtility.GetLocalizedToolTip(Model, WebApplication.Current.StorageContext.Storage, null);
    string toolTipText = String.IsNullOrWhiteSpace(toolTipIcon) ? string.Empty : "<i class=\"glyphicon glyphicon-info-sign\" title=\"" + System.Web.HttpUtility.HtmlEncode(toolTipIcon) + "\"></i>";

#line default
#line hidden
WriteLiteral("\r\n\r\n<div");
WriteLiteral(" class=\"PZ-Details-RelatedContext-Container\"");
WriteLiteral(">\r\n");
  
    if (Model.Format != DisplayFormat.Grid)
    {

#line default
#line hidden
WriteLiteral("        <label");
WriteLiteral(" class=\"PZ-Details-Label PZ-Details-Label-BlockDisplay\"");
WriteAttribute("for", Tuple.Create(" for=\"", 5864), Tuple.Create("\"", 5880)
, Tuple.Create(Tuple.Create("", 5870), Tuple.Create<System.Object, System.Int32>(Model.Key
, 5870), false)
);
WriteLiteral(" data-bind=\"{ visible: (Attributes.");

#line 90 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                            Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && (Attributes.");

#line 90 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                      Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAdd() || Attributes.");

#line 90 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                            Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAddErrorMessage() !== \'\' || Attributes.");

#line 90 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                   Write(Model.Key);

#line default
#line hidden
WriteLiteral(".ItemsSource().length > 0)) }\"");
WriteLiteral(">\r\n            <span>");

#line 91 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
             Write(FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(Model, WebApplication.Current.StorageContext.Storage, null, default(CultureVariant), null));

#line default
#line hidden
            
            #line 91 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                      Write(Html.Raw(toolTipText));

#line default
#line hidden
WriteLiteral("</span>\r\n");
  
        if (!isReadOnly)
        {

#line default
#line hidden
WriteLiteral("                <span");
WriteLiteral(" class=\"PZ-Details-RelatedContext-RemoveAll\"");
WriteLiteral(" style=\"display: none;\"");
WriteAttribute("title", Tuple.Create(" title=\"", 6371), Tuple.Create("\"", 6422)
            , Tuple.Create(Tuple.Create("", 6379), Tuple.Create<System.Object, System.Int32>(System.Web.LocalizationHelpers.Localize("UI_Button_RemoveAll.ToolTip")
            , 6379), false)
);
WriteLiteral(" data-bind=\"visible: (Attributes.");

#line 93 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                             Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && (Attributes.");

#line 93 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                    Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanRemove() && Attributes.");

#line 93 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                          Write(Model.Key);

#line default
#line hidden
WriteLiteral(".ItemsSource().length > 0)), click: function(data, event){ PZ.Sy.Std.PropertyGridHe" +
"lpers.removeAllRelated(null, &quot;");

#line 93 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                                                                                                                 Write(Model.Key);

#line default
#line hidden
WriteLiteral("&quot;, &quot;");

#line 93 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                                                                                                                              Write(propertyGridModel.MainModel.Group.Key);

#line default
#line hidden
WriteLiteral("&quot;, event);}\"");
WriteLiteral("></span>\r\n");

#line 94 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
        }

#line default
#line hidden
WriteLiteral("        </label>\r\n");

#line 96 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
    }

#line default
#line hidden
WriteLiteral("\r\n");

#line 98 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
      
            if (!isReadOnly)
            {

#line default
#line hidden
WriteLiteral("        <div");
WriteLiteral(" style=\"display: none\"");
WriteAttribute("class", Tuple.Create(" class=\"", 6874), Tuple.Create("\"", 6939)
, Tuple.Create(Tuple.Create("", 6882), Tuple.Create("PZ-Details-ContextElement-InsertionContainer", 6882), true)
            
            #line 100 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
, Tuple.Create(Tuple.Create(" ", 6926), Tuple.Create<System.Object, System.Int32>(dialogInformationClass
, 6927), false)
);
WriteLiteral(" data-bind=\"visible: Attributes.");

#line 100 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                         Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && Attributes.");

#line 100 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                              Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAddErrorMessage() === \'\' && Attributes.");

#line 100 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                           Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAdd() || false, attr: { \'pz-dialog-context-id\': Id()}\"");
WriteLiteral(">\r\n            <div");
WriteLiteral(" class=\"PZ-Details-ContextElement-InputDialogContainer\"");
WriteLiteral(" data-bind=\"attributeKind: AttributeKinds.");

#line 101 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                     Write(Model.Key);

#line default
#line hidden
WriteLiteral("\"");
WriteLiteral(">\r\n                <input");
WriteAttribute("class", Tuple.Create(" class=\"", 7284), Tuple.Create("\"", 7342)
, Tuple.Create(Tuple.Create("", 7292), Tuple.Create("PZ-Details-SingleLine", 7292), true)
, Tuple.Create(Tuple.Create(" ", 7313), Tuple.Create<System.Object, System.Int32>(format
, 7314), false)
, Tuple.Create(Tuple.Create(" ", 7324), Tuple.Create("PZ-Details-AddNew", 7325), true)
);
WriteLiteral(" data-pz-model-information=\"");

#line 102 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                   Write(linksEditorInformation);

#line default
#line hidden
WriteLiteral("\"");
WriteLiteral(" data-bind=\"{ isreadonly: Attributes.");

#line 102 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                              Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && (Attributes.");

#line 102 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                       Write(Model.Key);

#line default
#line hidden
WriteLiteral(".IsReadOnly() || !Attributes.");

#line 102 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                               Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAdd()) }\"");
WriteAttribute("id", Tuple.Create(" id=\"", 7528), Tuple.Create("\"", 7563)
, Tuple.Create(Tuple.Create("", 7533), Tuple.Create("Attributes_", 7533), true)
, Tuple.Create(Tuple.Create("", 7544), Tuple.Create<System.Object, System.Int32>(Model.Key
, 7544), false)
, Tuple.Create(Tuple.Create("", 7556), Tuple.Create("_AddNew", 7556), true)
);
WriteLiteral(" type=\"text\"");
WriteAttribute("placeholder", Tuple.Create(" placeholder=\"", 7576), Tuple.Create("\"", 7637)
            , Tuple.Create(Tuple.Create("", 7590), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.WatermarkNewCoronaObject
            , 7590), false)
);
WriteLiteral(" />\r\n");
  
                    if (!string.IsNullOrEmpty(dialogViewToShow))
                    {

#line default
#line hidden
WriteLiteral("                    <input");
WriteLiteral(" class=\"PZ-Details-DialogButton PZ-Details-GeneralDialogButton\"");
WriteLiteral(" type=\"button\"");
WriteLiteral(" data-pz-dialog-information=\"");

#line 110 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                           Write(dialogInformation);

#line default
#line hidden
WriteLiteral("\"");
WriteLiteral(" data-bind=\"{ isreadonly: Attributes.");

#line 110 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                  Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && (Attributes.");

#line 110 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                                           Write(Model.Key);

#line default
#line hidden
WriteLiteral(".IsReadOnly() || !Attributes.");

#line 110 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                                                                   Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAdd()), angularCompile: true }\"");
WriteLiteral(" data-on-ok=\"$root.PZ.Sy.BasePlugin.Dialog.addRelated\"");
WriteAttribute("id", Tuple.Create(" id=\"", 8091), Tuple.Create("\"", 8139)
, Tuple.Create(Tuple.Create("", 8096), Tuple.Create("Attributes_", 8096), true)
, Tuple.Create(Tuple.Create("", 8107), Tuple.Create<System.Object, System.Int32>(Model.Key
, 8107), false)
, Tuple.Create(Tuple.Create("", 8119), Tuple.Create("_AddNew_DialogButton", 8119), true)
);
WriteLiteral(" pz-dialog />\r\n");
  
                    }

#line default
#line hidden
WriteLiteral("            </div>\r\n\r\n        </div>\r\n");
WriteLiteral("        <div");
WriteLiteral(" style=\"display: none\"");
WriteAttribute("class", Tuple.Create(" class=\"", 8246), Tuple.Create("\"", 8311)
, Tuple.Create(Tuple.Create("", 8254), Tuple.Create("PZ-Details-ContextElement-InsertionContainer", 8254), true)
            
            #line 120 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
, Tuple.Create(Tuple.Create(" ", 8298), Tuple.Create<System.Object, System.Int32>(dialogInformationClass
, 8299), false)
);
WriteLiteral(" data-bind=\"visible: Attributes.");

#line 120 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                         Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && Attributes.");

#line 120 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                              Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAddErrorMessage != null && Attributes.");

#line 120 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                  Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAdd() == false\"");
WriteLiteral(">\r\n            <span");
WriteLiteral(" data-bind=\"text: Attributes.");

#line 121 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                            Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && Attributes.");

#line 121 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                        Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAddErrorMessage != null ? Attributes.");

#line 121 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                   Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanAddErrorMessage : \'\'\"");
WriteLiteral("></span>\r\n        </div>\r\n");
            }

#line default
#line hidden
WriteLiteral("\r\n    <ul");
WriteLiteral(" class=\"PZ-Details-LinkList PZ-Details-LinkList-Root fa-ul\"");
WriteLiteral(" data-bind=\"attr: { \'data-pz-canremove\': Attributes.");

#line 126 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                         Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && Attributes.");

#line 126 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                              Write(Model.Key);

#line default
#line hidden
WriteLiteral(".CanRemove(), \'data-pz-readonly\': Attributes.");

#line 126 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                   Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null && Attributes.");

#line 126 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                        Write(Model.Key);

#line default
#line hidden
WriteLiteral(".IsReadOnly() }, foreach: (Attributes.");

#line 126 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                                        Write(Model.Key);

#line default
#line hidden
WriteLiteral(" != null) ? Attributes.");

#line 126 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                                                                 Write(Model.Key);

#line default
#line hidden
WriteLiteral(".ItemsSource : null, iseditorornotempty: Attributes.");

#line 126 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                                                                                                       Write(Model.Key);

#line default
#line hidden
WriteLiteral("\"");
WriteLiteral(">\r\n        <li");
WriteLiteral(" data-bind=\"attr: { \'data-pz-originkey\': EntityOriginKey, \'class\': (ChildAdapters " +
"!= null && ChildAdaptersCount() > 0) ? \'PZ-Details-LinkList-Item-Group\' : \'\' }\"");
WriteLiteral(">\r\n            <a");
WriteLiteral(" class=\"pz-propertygrid-relateditemlink-group\"");
WriteLiteral(" href=\"javascript:void(0);\"");
WriteLiteral(" data-bind=\"visible: (ChildAdapters != null && ChildAdaptersCount() > 0), click: " +
"function(data, event){ PZ.Sy.Std.PropertyGridHelpers.toggleRelatedContextItemSubG" +
"roupVisibility($(event.target)); }\"");
WriteLiteral(">\r\n                <i");
WriteLiteral(" class=\"collapsed\"");
WriteLiteral("></i>\r\n            </a>\r\n            <i");
WriteLiteral(" data-bind=\"attr: {\'class\': Icon }\"");
WriteLiteral("></i>\r\n            <a");
WriteLiteral(" class=\"PZ-Details-LinkList-Link\"");
WriteLiteral(" href=\"javascript:void(0);\"");
WriteLiteral(" data-bind=\"linkDropdown: $data, link: $data, disableLink: IsDisabled\"");
WriteLiteral(">\r\n                <span");
WriteAttribute("class", Tuple.Create(" class=\"", 9828), Tuple.Create("\"", 9898)
, Tuple.Create(Tuple.Create("", 9836), Tuple.Create("PZ-Details-LinkList-Text", 9836), true)

, Tuple.Create(Tuple.Create(" ", 9860), Tuple.Create("PZ-Details-LinkList-Text_", 9861), true)
    
    #line 149 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
, Tuple.Create(Tuple.Create("", 9886), Tuple.Create<System.Object, System.Int32>(Model.Key
, 9886), false)
);
WriteLiteral(" data-bind=\"attr: { \'data-pz-canmoveup\': CanMoveUp, \'data-pz-canmovedown\': CanMoveD" +
"own }, text: ExtendedInfo\"");
WriteLiteral("></span>\r\n            </a>\r\n");
             if (!isReadOnly)
            {

#line default
#line hidden
WriteLiteral("                <span");
WriteLiteral(" class=\"PZ-Details-LinkList-Delete\"");
WriteLiteral(" data-bind=\"click:\r\n                      function(data, event){\r\n                   " +
"     if (GroupKey() != null) {\r\n                        PZ.Sy.Std.PropertyGridHelpe" +
"rs.removeAllRelated(GroupKey(),\'");

#line 153 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                            Write(Model.Key);

#line default
#line hidden
WriteLiteral("\', \'");

#line 153 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                              Write(propertyGridModel.MainModel.Group.Key);

#line default
#line hidden
WriteLiteral("\', event)\r\n                        } else {\r\n                            PZ.Sy.Std.Pr" +
"opertyGridHelpers.removeRelated(EntityOriginKey(), \'");

#line 155 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                          Write(Model.Key);

#line default
#line hidden
WriteLiteral("\', \'");

#line 155 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                            Write(propertyGridModel.MainModel.Group.Key);

#line default
#line hidden
WriteLiteral("\', event);\r\n                        }\r\n                      }\"");
WriteLiteral("></span>\r\n");
            }

#line default
#line hidden
WriteLiteral("            ");
            
            #line 158 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
             if (relationRelatedContext != null)
            {

#line default
#line hidden
WriteLiteral("                <span");
WriteLiteral(" class=\"PZ-Details-LinkList-MoveUp\"");
WriteLiteral(" data-bind=\"click:\r\n                      function(data, event){\r\n               " +
"         PZ.Sy.Std.PropertyGridHelpers.moveUpRelated(EntityOriginKey(), \'");

#line 161 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                             Write(Model.Key);

#line default
#line hidden
WriteLiteral("\', \'");

#line 161 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                               Write(propertyGridModel.MainModel.Group.Key);

#line default
#line hidden
WriteLiteral("\', event);\r\n                      }\"");
WriteLiteral("><i");
WriteLiteral(" class=\"fa fa-arrow-up\"");
WriteLiteral("></i></span>\r\n");
WriteLiteral("                <span");
WriteLiteral(" class=\"PZ-Details-LinkList-MoveDown\"");
WriteLiteral(" data-bind=\"click:\r\n                      function(data, event){\r\n               " +
"         PZ.Sy.Std.PropertyGridHelpers.moveDownRelated(EntityOriginKey(), \'");

#line 165 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                               Write(Model.Key);

#line default
#line hidden
WriteLiteral("\', \'");

#line 165 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                 Write(propertyGridModel.MainModel.Group.Key);

#line default
#line hidden
WriteLiteral("\', event);\r\n                      }\"");
WriteLiteral("><i");
WriteLiteral(" class=\"fa fa-arrow-down\"");
WriteLiteral("></i></span>\r\n");
            }

#line default
#line hidden
WriteLiteral("\r\n");
            
            #line 168 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
             if (renderLinksEditor)
            {

#line default
#line hidden
WriteLiteral("                <span");
WriteLiteral(" class=\"PZ-Details-Value\"");
WriteAttribute("id", Tuple.Create(" id=\"", 11512), Tuple.Create("\"", 11537)
, Tuple.Create(Tuple.Create("", 11517), Tuple.Create("attribute_", 11517), true)
, Tuple.Create(Tuple.Create("", 11527), Tuple.Create<System.Object, System.Int32>(Model.Key
, 11527), false)
);
WriteLiteral(" data-bind=\"links: Links, visible: (Links != null && IsNotEmpty() == true) \"");
WriteLiteral("></span>\r\n");
            }

#line default
#line hidden
WriteLiteral("            <div");
WriteLiteral(" class=\"PZ-Details-LinkList-ChildLinkContainer\"");
WriteAttribute("id", Tuple.Create(" id=\"", 11702), Tuple.Create("\"", 11758)
, Tuple.Create(Tuple.Create("", 11707), Tuple.Create("PZ-Details-LinkList-ChildLinkContainer_", 11707), true)
            
            #line 171 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
, Tuple.Create(Tuple.Create("", 11746), Tuple.Create<System.Object, System.Int32>(Model.Key
, 11746), false)
);
WriteLiteral(">\r\n                <ul");
WriteLiteral(" class=\"PZ-Details-LinkList fa-ul\"");
WriteLiteral(" data-bind=\"foreach: (ChildAdapters != null) ? ChildAdapters : null\"");
WriteLiteral(">\r\n                    <li");
WriteLiteral(" data-bind=\"attr: { \'data-pz-originkey\': EntityOriginKey }\"");
WriteLiteral(">\r\n                        <a");
WriteLiteral(" class=\"PZ-Details-LinkList-Link\"");
WriteLiteral(" href=\"javascript:void(0);\"");
WriteLiteral(" data-bind=\"linkDropdown: $data, link: $data\"");
WriteLiteral(">\r\n                            <span");
WriteAttribute("class", Tuple.Create(" class=\"", 12138), Tuple.Create("\"", 12208)
, Tuple.Create(Tuple.Create("", 12146), Tuple.Create("PZ-Details-LinkList-Text", 12146), true)

, Tuple.Create(Tuple.Create(" ", 12170), Tuple.Create("PZ-Details-LinkList-Text_", 12171), true)
    
    #line 174 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
, Tuple.Create(Tuple.Create("", 12196), Tuple.Create<System.Object, System.Int32>(Model.Key
, 12196), false)
);
WriteLiteral(" data-bind=\"text: ExtendedInfo\"");
WriteLiteral("></span>\r\n                        </a>\r\n                        <i");
WriteLiteral(" data-bind=\"attr: {\'class\': Icon }\"");
WriteLiteral("></i>\r\n");
                    
                    #line 176 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                         if (!isReadOnly)
                        {

#line default
#line hidden
WriteLiteral("                            <span");
WriteLiteral(" class=\"PZ-Details-LinkList-Delete\"");
WriteLiteral(" data-bind=\"click:\r\n                                function(data, event){\r\n    " +
"                              PZ.Sy.Std.PropertyGridHelpers.removeRelated(EntityOri" +
"ginKey(), \'");

#line 180 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                              Write(Model.Key);

#line default
#line hidden
WriteLiteral("\', \'");

#line 180 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                                                                                                                                                                                Write(propertyGridModel.MainModel.Group.Key);

#line default
#line hidden
WriteLiteral("\', event);\r\n                                }\"");
WriteLiteral("></span>\r\n");
        }

#line default
#line hidden
WriteLiteral("                        ");
        
        #line 182 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                         if (renderLinksEditor)
                        {

#line default
#line hidden
WriteLiteral("                            <span");
WriteLiteral(" class=\"PZ-Details-Value\"");
WriteAttribute("id", Tuple.Create(" id=\"", 12915), Tuple.Create("\"", 12940)
, Tuple.Create(Tuple.Create("", 12920), Tuple.Create("attribute_", 12920), true)
            
            #line 184 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
, Tuple.Create(Tuple.Create("", 12930), Tuple.Create<System.Object, System.Int32>(Model.Key
, 12930), false)
);
WriteLiteral(" data-bind=\"links: Links, visible: (Links != null && IsNotEmpty() == true) \"");
WriteLiteral("></span>\r\n");

#line default
#line hidden

#line 184 "..\..\Areas/BasePlugin/Views/Details/RelatedContextBase.cshtml"
                        }

#line default
#line hidden
WriteLiteral("                    </li>\r\n                </ul>\r\n            </div>\r\n        " +
"</li>\r\n    </ul>\r\n</div>\r\n\r\n");
        }
    }
}
#pragma warning restore 1591
