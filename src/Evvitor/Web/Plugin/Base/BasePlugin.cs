/*
 * Supplies a plugin that hands the host one lazily built sequence of services. The sequence holds
 * toolbar, navigation, header, footer and dialog menu entries, then resource, authorization,
 * data/view, CSS, client-setting and storage-selection services, and the host also gets an MVC
 * area registration. Most toolbar and header entries are limited by filter chains that two stored
 * delegates build. Services is an iterator, so nothing is created until it is enumerated. Each
 * enumeration builds new instances and reads the application settings again. The storage-selection
 * service comes last and is chosen from configuration at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Configuration;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.RegularExpressions;
using Evvitor.Web.Interfaces;
using MenuItemType = Evvitor.Web.Interfaces.MenuItemType;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin;

namespace Evvitor.Web.Plugin.Base
{
    /// <summary>
    /// Main Evvitor base plugin.
    /// </summary>
    [DiscoverablePlugin("BasePlugin")]
    [Evvitor.Base.Framework.FrameworkServices.Plugins.LocalizedDisplayName("de", "Evvitor Base Web Plugin")]
    [Evvitor.Base.Framework.FrameworkServices.Plugins.LocalizedDisplayName("en", "Evvitor Base Web Plugin")]
    [Evvitor.Base.Framework.FrameworkServices.Plugins.LocalizedDisplayName("es", "Evvitor Base Web Plugin")]
    public class BasePlugin : PluginBase
    {
        /// <summary>
        /// Produces the root filter chain ("BasePlugin"). It is kept as a delegate, so each call
        /// runs FilterList.Create() again rather than handing out one list built in advance.
        /// </summary>
        private Func<FilterList> _getBasicFilter;
        /// <summary>
        /// Produces the chain shared by the facet-view entries. It calls the root delegate first
        /// and then appends "Facet" and "Index", so the zoom entry ends up with "BasePlugin",
        /// "Facet", "Index" followed by the Diagram view-type value.
        /// </summary>
        private Func<FilterList> _getFacetAppFilter;

        /// <summary>
        /// Initializes a new instance of the <see cref="BasePlugin"/> class.
        /// </summary>
        public BasePlugin()
        {
            // The lambdas are only stored here, and neither one runs during construction.
            _getBasicFilter = () => FilterList.Create().Append("BasePlugin");
            // This lambda reads _getBasicFilter each time it is invoked, not when it is assigned.
            // Whatever that field holds at call time becomes the start of every facet filter.
            _getFacetAppFilter = () => _getBasicFilter().Append("Facet", "Index");
        }

        /// <summary>
        /// Gets the possible plugin services.
        /// </summary>
        /// <value>The services.</value>
        public override IEnumerable<IService> Services
        {
            // With yield return, this getter's body runs only when a caller enumerates the result,
            // and it runs again in full for every new enumeration. Each pass therefore creates
            // fresh MenuItem and service objects and re-reads WebConfigurationManager.AppSettings.
            // A consumer that stops early never reaches the later entries, including the
            // storage-selection service at the very end.
            get
            {
                // Toolbar zoom button that opens Zoom.html as a dialog. The braced path segments
                // and the '$scopeKey' token in the enable expression are passed through as literal
                // text, since nothing in this class substitutes them. The filter adds
                // FacetViewType.Diagram to the facet chain, so the button is tied to diagram views
                // only.
                yield return new MenuItem(
                    this,
                    new Guid("{2160F4E9-D88D-436A-8B04-265B664F7604}"),
                    "ZoomButton",
                    "ZoomButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton ZoomIcon IconOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/Zoom.html",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canZoom('$scopeKey')",
                    null,
                    MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 45,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Diagram),
                    openDialogCssClass: "ELROTIX-ToolbarDialog"
                );


                // First of six diagram insert buttons. All six share the label keys, CSS classes,
                // Insert.html dialog URL with its <ContextKey>/<VersionKey> tokens, the
                // canInsert(..., 'diagram') expression, order 100 and tabOrder 15. They differ
                // only in their GUID and the last filter segment. For this one the segment is
                // "Processes", giving the chain facet filter + Diagram + editor + "Processes". A
                // change to any shared value has to be made in all six.
                yield return new MenuItem(
                    this,
                    new Guid("{D6D84FD2-681E-49FE-8AF4-AE50595E443B}"),
                    "InsertButton",
                    "InsertButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton InsertButtonIcon LabelOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/Insert.html?contextKey=<ContextKey>&versionKey=<VersionKey>",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'diagram');",
                    null,
                    MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 15,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Diagram).AppendEditor().Append("Processes"),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertButtonAccessKey"
                );

                // Same diagram insert dialog as the entry before, with its own GUID. Its filter
                // ends in "CustomerStructure" instead of "Processes".
                yield return new MenuItem(
                    this,
                    new Guid("{9D1F87B1-6E4D-40A0-A300-D03B08F2A7F9}"),
                    "InsertButton",
                    "InsertButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton InsertButtonIcon LabelOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/Insert.html?contextKey=<ContextKey>&versionKey=<VersionKey>",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'diagram');",
                    null,
                    MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 15,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Diagram).AppendEditor().Append("CustomerStructure"),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertButtonAccessKey"
                );

                // Diagram insert dialog entry whose filter ends in "OverviewPages". Every other
                // argument matches the other insert dialog entries except the GUID.
                yield return new MenuItem(
                    this,
                    new Guid("{E5645A02-BB61-4752-8B29-01B65A406FE2}"),
                    "InsertButton",
                    "InsertButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton InsertButtonIcon LabelOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/Insert.html?contextKey=<ContextKey>&versionKey=<VersionKey>",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'diagram');",
                    null,
                    MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 15,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Diagram).AppendEditor().Append("OverviewPages"),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertButtonAccessKey"
                );

                // Diagram insert dialog entry whose filter ends in "ElementPosters". Its remaining
                // arguments are the same as the neighbouring insert entries.
                yield return new MenuItem(
                    this,
                    new Guid("{551AE628-90C1-4CA0-82D7-4E310CA52FFA}"),
                    "InsertButton",
                    "InsertButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton InsertButtonIcon LabelOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/Insert.html?contextKey=<ContextKey>&versionKey=<VersionKey>",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'diagram');",
                    null,
                    MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 15,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Diagram).AppendEditor().Append("ElementPosters"),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertButtonAccessKey"
                );

                  // Diagram insert dialog entry whose filter ends in "DigitalDocumentTemplates".
                  // It is otherwise identical to the other insert entries apart from its GUID.
                  yield return new MenuItem(
                    this,
                    new Guid("{C8560CDB-57F9-422E-9040-ECB919BE6D34}"),
                    "InsertButton",
                    "InsertButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton InsertButtonIcon LabelOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/Insert.html?contextKey=<ContextKey>&versionKey=<VersionKey>",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'diagram');",
                    null,
                    MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 15,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Diagram).AppendEditor().Append("DigitalDocumentTemplates"),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertButtonAccessKey"
                );

                // Last of the six diagram insert dialog entries, with a filter ending in
                // "DigitalDocumentContents".
                yield return new MenuItem(
                    this,
                    new Guid("{450D0FB0-4162-4B92-8466-534AFBD239EE}"),
                    "InsertButton",
                    "InsertButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton InsertButtonIcon LabelOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/Insert.html?contextKey=<ContextKey>&versionKey=<VersionKey>",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'diagram');",
                    null,
                    MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 15,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Diagram).AppendEditor().Append("DigitalDocumentContents"),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertButtonAccessKey"
                );

                // Table-view insert control. Unlike the diagram entries, it runs client script: it
                // toggles an insert panel through a javascript: URL instead of opening a dialog.
                // Its canInsert call passes 'table' and also '$scopeKey'. The filter stops after
                // AppendEditor() with no trailing segment, so one entry covers every table view in
                // editor mode.
                yield return new MenuItem(
                    this,
                    new Guid("{D7827FBB-3258-4EFD-9326-588C491EEAFE}"),
                    "InsertShapeButton",
                    "InsertShapeButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton LabelOnly InsertPanelButton",
                    "javascript:ELROTIX.Sy.BasePlugin.FacetApp.toggleInsertPanel(this, null, false, '$facetName', '$facetViewKey');",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'table', '$scopeKey');",
                    null,
                    MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 8,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Table).AppendEditor(),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertElementButtonAccessKey"
                );

                // Grid-view counterpart of the table insert control. It has the same script and
                // tabOrder 8, but uses the "InsertElementButton" keys, passes 'grid' to canInsert
                // and filters on FacetViewType.Grid.
                yield return new MenuItem(
                    this,
                    new Guid("{4374BAE5-8B11-4E73-A5AC-B528D68A7E38}"),
                    "InsertElementButton",
                    "InsertElementButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton LabelOnly InsertPanelButton",
                    "javascript:ELROTIX.Sy.BasePlugin.FacetApp.toggleInsertPanel(this, null, false, '$facetName', '$facetViewKey');",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'grid', '$scopeKey');",
                    null,
                    MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 8,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.Grid).AppendEditor(),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertElementButtonAccessKey"
                );

                // Tree-list insert control. It is the only one of the three insert-panel controls
                // that sets dataContext, here to MenuItemDataContext.HierarchicalElement. It also
                // has its own label and access-key resource names.
                yield return new MenuItem(
                    this,
                    new Guid("{3E732494-0DFA-4B26-A329-5A0404305DCC}"),
                    "InsertHierarchicalElementButton",
                    "InsertHierarchicalElementButtonTooltip",
                    MenuItemType.Button,
                    "MenuButton LabelOnly InsertPanelButton",
                    "javascript:ELROTIX.Sy.BasePlugin.FacetApp.toggleInsertPanel(this, null, false, '$facetName', '$facetViewKey');",
                    null,
                    "ELROTIX.Sy.BasePlugin.FacetApp.canInsert($element, '$facetName', '$facetViewKey', 'treelist', '$scopeKey');",
                    null,
                    MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Toolbar,
                    order: 100,
                    tabOrder: 8,
                    filter: _getFacetAppFilter().AppendEnum(FacetViewType.TreeList).AppendEditor(),
                    openDialogCssClass: "ELROTIX-ToolbarDropdownDialog",
                    languageKeyAccessKey: "InsertHierarchicalElementButtonAccessKey",
                    dataContext: MenuItemDataContext.HierarchicalElement
                );

                // Navigation container for the search form. It has no URL or enable expression,
                // and it is the only entry here with no filter among those that set a tabOrder of
                // 10000, the highest tabOrder in this getter. Its first key is used as the label
                // argument even though the name reads as a watermark key.
                yield return new MenuItem(
                    this,
                    new Guid("{E1C0FC20-DA05-4E90-A763-1F86C06BB5AA}"),
                    "SearchTextboxWatermark",
                    "SearchFormTooltip",
                    MenuItemType.Container,
                    "SearchFormContainer",
                    actionType: MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Navigation,
                    tabOrder: 10000
                );

                // Toolbar separator. Unlike every MenuItem here, its constructor takes no plugin
                // reference, only a GUID, the number 42 and a location.
                yield return new SeparatorItem(new Guid("{07A35C0B-14F3-4255-B90E-4865ECA97D78}"), 42, MenuItemLocations.Toolbar);

                // copyright menu item
                yield return new MenuItem(
                    this,
                    new Guid("{75CCD569-D622-4037-84C3-D116DDC34339}"),
                    "FooterCopyrightText",
                    "FooterCopyrightTooltip",
                    MenuItemType.Text,
                    "FooterBarLeft",
                    null,
                    locations: MenuItemLocations.Footer
                );

                // switch to editing mode
                yield return new MenuItem(
                    this,
                    new Guid("{AB0C9C1C-1596-4E82-948A-317A508C9A1A}"),
                    "EditButton",
                    "EditButtonTooltip",
                    MenuItemType.Button,
                    "MenuButtonRight EditIcon IconOnly",
                    "ELROTIX.Sy.Std.Navigation.changeMode('editor')",
                    actionType: MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Header,
                    tabOrder: 1903,
                    filter: _getFacetAppFilter().AppendViewer(),
                    viewModes: new[] { "editor" }
                 );

                // switch to viewing mode
                yield return new MenuItem(
                    this,
                    new Guid("{E02D73F7-3716-4A02-B459-334FA54DF950}"),
                    "BrowseButton",
                    "BrowseButtonTooltip",
                    MenuItemType.Button,
                    "MenuButtonRight ViewIcon IconOnly",
                    String.Format(@"ELROTIX.Sy.Std.Navigation.changeMode('{0}')", Evvitor.Base.WebUtilities.WebApplication.ExportSubFolderName),
                    actionType: MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Header,
                    tabOrder: 1902,
                    filter: _getFacetAppFilter().AppendEditor(),
                    viewModes: new[] { Evvitor.Base.WebUtilities.WebApplication.ExportSubFolderName }
                 );

                // notification menu item
                yield return new MenuItem(
                    this,
                    new Guid("{C535DA76-8ED1-4584-8F8C-8D4A3503F104}"),
                    "NotificationButton",
                    "NotificationButtonTooltip",
                    MenuItemType.Button,
                    "MenuButtonRight NotificationIcon IconOnly",
                    "javascript:ELROTIX.Sy.Std.Notification.toggleNotificationContainer(ELROTIX.Sy.Std.Notification.notificationItems);",
                    actionType: MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Header,
                    tabOrder: 1901
                );

                // current user menu item
                yield return new MenuItem(
                    this,
                    new Guid("{0AE2DE28-4DC3-434C-8E9E-ABF96E7D2C7D}"),
                    "security::CurrentUser",
                    "security::CurrentUserName",
                    MenuItemType.Button,
                    "MenuButtonRight CurrentUserIcon",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Dialogs/UserInformation.html",
                    actionType: MenuItemActionType.Dialog,
                    locations: MenuItemLocations.Header,
                    tabOrder: 1900,
                    filter: FilterList.Create().Append("IsAuthenticated"),
                    openDialogCssClass: "ELROTIX-UserInformationDialog",
                    imageUrl: "security::CurrentUserImage"
                );

                // Help button run as client script. The header buttons carry tabOrder 1903 (edit),
                // 1902 (browse), 1901 (notification), 1900 (current user) and 1899 (help). Their
                // relative placement is therefore set only by these numbers. The header icon and
                // text entries use 1 and 2, and the admin entry sets no tabOrder at all.
                yield return new MenuItem(
                    this,
                    new Guid("{AE729782-2C7D-4AEE-911B-C671CC1FF913}"),
                    "HelpButton",
                    "HelpButtonTooltip",
                    MenuItemType.Button,
                    "MenuButtonRight HelpButtonIcon LabelOnly",
                    "ELROTIX.Sy.Std.HelpIndex.openHelp();",
                    actionType: MenuItemActionType.ClientScript,
                    locations: MenuItemLocations.Header,
                    tabOrder: 1899
                );

                // Administration menu item
                yield return new MenuItem(
                    this,
                    new Guid("{7AC1F01B-B2CC-46BC-9769-5C9E495B18D4}"),
                    "AdminButton",
                    "AdminButtonTooltip",
                    MenuItemType.Button,
                    "MenuButtonRight AdminButtonIcon IconOnly",
                    "~/{storagecollection}/{tenant}/{data}/{lcid}/Admin/Index.html",
                    locations: MenuItemLocations.Header,
                    viewModes: FilterList.Create().AppendEnum(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator));

                // Evvitor icon
                yield return new MenuItem(
                    this,
                    new Guid("{AC3E9B58-B173-4BE0-B370-FC28DAD3EB98}"),
                    "EvvitorIcon",
                    "EvvitorIconTooltip",
                    MenuItemType.Text,
                    "EvvitorIcon IconOnly",
                    "http://www.vendor-home.example",
                    locations: MenuItemLocations.Header,
                    tabOrder: 1
                );

                // Evvitor web
                yield return new MenuItem(
                    this,
                    new Guid("{EE9EF62A-2E9D-4657-A5C8-2B4678C296F2}"),
                    "EvvitorWeb",
                    "EvvitorWebTooltip",
                    MenuItemType.Text,
                    "MenuButton",
                    locations: MenuItemLocations.Header,
                    tabOrder: 2
                );

                // copyright dialog menu item
                yield return new MenuItem(
                    this,
                    new Guid("{397DF799-1094-4D83-9833-7BBEF8554D3F}"),
                    "FooterCopyrightText",
                    "FooterCopyrightTooltip",
                    MenuItemType.Text,
                    "ELROTIX-ToolbarDialogContentLabel",
                    locations: MenuItemLocations.UserDialog
                );

                // Resource services follow all menu items. The first one wraps the shared
                // Evvitor.Base.Resources.ResourceManager and receives int.MaxValue - 1, which is
                // passed to the constructor unchanged.
                yield return new ResourceManagerService(Evvitor.Base.Resources.ResourceManager, int.MaxValue - 1);
                // Each of these resource services is created with no arguments, so all of its
                // behaviour lives inside its own class.
                yield return new Plugin.Base.Services.MethodResourceService();
                yield return new SecurityResourceService();
                yield return new ContextResourceService();

                // Lists by name the resource keys handed to the client-side resource service. The
                // keys are passed as one params array in the order written, and the inline
                // comments only group them without changing the array. A key that is missing from
                // this list is simply not among those passed here.
                yield return new ClientResourceService(
                    "DiagramSaved",
                    "DiagramSavedDocumentImageWarning",
                    "ChoosePredecessorMessage",
                    "ChooseConsolidationElements",
                    "EditButton",
                    "SaveButton",
                    "CancelButton",
                    "ShowDetailsButton",
                    "UnexpectedError",
                    "BrowserPartiallySupported",
                    "BrowserNotSupported",
                    "CreatingNewCoronaObject",
                    "UpdatingCoronaObject",
                    "SuccessCopiedElement",
                    "ElementCopyStarted",
                    "DefaultBlockUIMessage",
                    "InsertElementMessage",
                    "GetCandidatesMessage",
                    "LinkCopiedToClipboard",
                    "ExistingItemsOnly",
                    "GetDeleteCandidatesMessage",
                    "ConsolidationOfDifferentElementTypesNotPossible",
                    "ConsolidationSuccessful",
                    "ConsolidationFailed",
                    "ConsolidationMasterElementIs",
                    "ConsolidationConsolidating",
                    "PerformDetailChangeBlockMessage",
                    "Nameless",
                    "Loading",
                    "DeleteElementMessage",
                    "DeleteDiagramElementMessage",
                    "AutoCompletePleaseSpecify",
                    "NoDetailContentAvailable",
                    "ToggleDetails",
                    "Synchronizing",
                    "PropertyGridCoronaRemovalSuccessful",
                    "PropertyGridRemoveCoronaConfirmation",
                    "UI_Confirm_RemoveAll",
                    "Removing",
                    "CloseButton",
                    "Synchronizing",
                    "PluginExecutionInProgress",
                    "Type",
                    "Name",
                    "InsertButton",
                    "InsertNewGroupName",
                    "InsertSuccessorGroupName",
                    "NotPossible",
                    "WrongDateTimeFormat",
                    "WrongPhoneNumberFormat",
                    "NoMaturityMessage",
                    "UI_Label_NoValue",
                    "InvalidDate",
                    "NoDiagramFound",
                    "ActionTargetSelection",
                    "TreeList",
                    "PropertyGrid",
                    "ItemNotAvailable",
                    "UI_Label_MoreTopDownItemsAvailable",
                    "UI_Label_MoreDownItemsAvailable",
                    "UI_Label_MoreTopItemsAvailable",
                    "UI_Label_Clear",
                    "OpResult_DiagramRenderingNoChange",
                    "UI_HtmlEditor_Bold",
                    "UI_HtmlEditor_Clear",
                    "UI_HtmlEditor_Fullscreen",
                    "UI_HtmlEditor_Heading",
                    "UI_HtmlEditor_Indent",
                    "UI_HtmlEditor_InsertImage",
                    "UI_HtmlEditor_InsertLink",
                    "UI_HtmlEditor_InsertLinkPrompt",
                    "UI_HtmlEditor_Italic",
                    "UI_HtmlEditor_NewWindow",
                    "UI_HtmlEditor_OrderedList",
                    "UI_HtmlEditor_Outdent",
                    "UI_HtmlEditor_ReLink",
                    "UI_HtmlEditor_Underline",
                    "UI_HtmlEditor_UnLink",
                    "UI_HtmlEditor_UnorderedList",
                    "UI_HtmlEditor_PlainTextPaste",
                    "UI_Diagram_NoNavigationTargetAvailable",
                    "UI_Button_ShowMore",
                    "UI_Label_LinkDialog_Hint",
                    "LinkDialogDescription",
                    "UI_Button_Close",
                    "UI_Button_Copy",
                    "UI_Button_Copied",
                    "UI_LinkToDialog_Title",
                    "UI_LinkToDialog_Message",
                    "UI_UrlIndependentOfVersion_Label",
                    "UI_UrlOfVersion_Label",
                    "UI_UrlOfSelectionInVersion_Label",
                    "UI_LinkPlaceholder_Value",
                    "UI_CopyLink",
                    "UI_CopyLink_Message",
                    "UI_CopiedLink",
                    "Error_MaxFileSize",
                    "Warning_MaxFileSize",
                    "UI_Multiselection_Add",
                    "UI_Multiselection_NoSelection",
                    "UI_View_NoContent",
                    "UI_View_NoElements",
                    // Explorer document editor
                    "UI_Document_Editor_Text_Placeholder",
                    "UI_Document_Editor_Text_NoContent",
                    "UI_Document_Editor_Metadata_NoContent",
                    "UI_Document_Editor_Section_NoContent",
                    "UI_Document_Editor_Text",
                    "UI_Document_Editor_Metadata",
                    "UI_Document_Editor_Section",
                    "UI_Document_Editor_Chapter",
                    "UI_Document_Editor_Insert_Text",
                    "UI_Document_Editor_Insert_Metadata",
                    "UI_Document_Editor_Insert_Section",
                    "UI_Document_Editor_Insert_Chapter",
                    "UI_Document_Editor_CoverPage",
                    "UI_Document_Editor_Insert_CoverPage",
                    "UI_Document_Editor_Insert_Content",
                    "UI_Document_Editor_Document_Create",
                    "UI_Document_Editor_Document_Create_Button",
                    "UI_Document_Editor_InThisDocument",
                    "UI_Print_Dialog_Disclaimer",
                    "UI_Print_Dialog_Printing",
                    "UI_Dialog_Comparison",
                    "UI_Dialog_LaneEdit",
                    // search
                    "Search",
                    "Tags",
                    "UI_Search_FilterByField",
                    "UI_Search_FilterByField_Example",
                    "UI_Search_Operators",
                    "UI_Search_Operators_Example",
                    "UI_Search_Quotation",
                    "UI_Search_Quotation_Example",
                    "UI_Search_Quotation_Description",
                    "UI_Search_Quotation_Asterisk",
                    "UI_Search_Quotation_Asterisk_Example",
                    "UI_Search_Quotation_Asterisk_Description",
                    "UI_Search_StandardSearch_Header",
                    "UI_Search_StandardSearch_Text",
                    "UI_Search_StandardSearch_Sorting_Header",
                    "UI_Search_StandardSearch_Sorting_Text",
                    "UI_Search_ExpertSearch_Header",
                    "UI_Search_ExpertSearch_Text",
                    "UI_Consolidate_Sources",
                    "UI_Consolidate_Target"
                );

                // Reads the semicolon-separated admin user list. A missing setting becomes "",
                // which splits to an empty array. RemoveEmptyEntries drops blanks, so "a;;b;"
                // yields ["a", "b"]. Entries are not trimmed, so "a; b" yields "a" and " b" with
                // its leading space.
                string[] adminUsers = (WebConfigurationManager.AppSettings["Evvitor.Automation.AdminUsers"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Receives the admin array just built. Because the setting is read inside the
                // getter, a changed value takes effect the next time Services is enumerated.
                yield return new Plugin.Base.Services.SamlAuthorizeService(adminUsers);
                // This authorization service, like the OAuth one after it, takes no configuration
                // from this class.
                yield return new Plugin.Base.Services.StorageSecurityAuthorizeService();
                yield return new Plugin.Base.Services.OAuthAuthorizeService();

                // This external authorization service is given an empty string array, whereas the
                // SAML service above receives the configured admin users.
                yield return new Evvitor.Web.Services.EvvitorExternalAuthorizeService(new string[0]);
                // Data and view services come in groups. RSS feed, dynamic attribute and process
                // maturity each yield a framework data service followed by the web view service or
                // services that belong with it.
                yield return new Evvitor.Base.Framework.FrameworkServices.Services.RssFeedDataService();
                yield return new Plugin.Base.Services.RssFeedViewService();
                yield return new Evvitor.Base.Framework.FrameworkServices.Services.DynamicAttributeDataService();
                yield return new Evvitor.Web.Plugin.Base.Services.DynamicAttributeViewService();
                // The item-list and diagram-list view services are yielded without a matching data
                // service at this point.
                yield return new Evvitor.Web.Plugin.Base.Services.ItemListViewService();
                yield return new Evvitor.Web.Plugin.Base.Services.DiagramListViewService();

                // Process maturity has one data service and two view services, one of which covers
                // children.
                yield return new Evvitor.Base.Framework.FrameworkServices.Services.ProcessMaturityDataService();
                yield return new Evvitor.Web.Plugin.Base.Services.ProcessMaturityViewService();
                yield return new Evvitor.Web.Plugin.Base.Services.ProcessMaturityChildrenViewService();

                // CSS generator services. The type-colour generator is constructed with the value
                // 100.
                yield return new Plugin.Base.Services.MetroStyleCssGenerator();
                yield return new Plugin.Base.Services.TypeColorCssGenerator(100);
                // Only the setting names are passed here. Their values are not read anywhere in
                // this class.
                yield return new ClientSettingsService("Theme.Url.Images.Loading", "Application.ImageUpload.Limit", "Application.TextUpdate.Interval", "Application.TextUpdate.Timeout");

                // A missing EVVITOR_WEB_DB_MODE setting is treated as "Pool". The setting is read
                // again each time Services is enumerated, so the choice follows the configuration
                // at that moment.
                string mode = WebConfigurationManager.AppSettings["EVVITOR_WEB_DB_MODE"] ?? "Pool";

                // The comparison is ordinal and ignores case, so "single" and "SINGLE" both match.
                // Exactly one storage-selection service is yielded per enumeration, because the
                // branches are mutually exclusive and the final else catches everything else.
                if (mode.Equals("Single", StringComparison.OrdinalIgnoreCase))
                {
                    // Chosen when the setting equals "Single" in any letter case.
                    yield return new Plugin.Base.Services.SingleSqlDatabaseStorageSelectionService();
                }
                else if (mode.Equals("PerCollection", StringComparison.OrdinalIgnoreCase))
                {
                    // Chosen for "PerCollection" in any case, for example "percollection". A value
                    // with extra spaces such as " PerCollection" does not match and falls through
                    // to the pool service.
                    yield return new Plugin.Base.Services.PerCollectionSqlDatabaseStorageSelectionService();
                }
                else if (mode.Equals("Multiple", StringComparison.OrdinalIgnoreCase))
                {
                    // Chosen only for "Multiple". Similar values such as "Multi" do not match this
                    // branch.
                    yield return new Plugin.Base.Services.MultipleSqlDatabaseStorageSelectionService();
                }
                else
                {
                    // Reached for "Pool", for a missing setting (which the default turns into
                    // "Pool"), and for any unrecognized text, including an empty value.
                    yield return new Plugin.Base.Services.PoolStorageSelectionService();
                    
                }

            }
        }

        /// <summary>
        /// Supplies the MVC area registration for this plugin. The base class decides when this is
        /// called.
        /// </summary>
        protected override AreaRegistration CreateAreaRegistrationInstance()
        {
            // Returns a new registration object on every call instead of caching one.
            return new BasePluginAreaRegistration();
        }
    }
}
