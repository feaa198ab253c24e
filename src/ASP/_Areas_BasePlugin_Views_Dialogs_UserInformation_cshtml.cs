#pragma warning disable 1591

namespace ASP
{
    using System;
    using System.Linq;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Dialogs/UserInformation.cshtml")]
    public class _Areas_BasePlugin_Views_Dialogs_UserInformation_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models.UserInformationModel>
    {
        public _Areas_BasePlugin_Views_Dialogs_UserInformation_cshtml()
        {
        }
        public override void Execute()
        {

WriteLiteral("\r\n");



WriteLiteral("<div");

WriteLiteral(" class=\"dropdown-menu dropdown-menu-right PZ-UserInformationDialog\"");

WriteLiteral(" uib-dropdown-menu");

WriteLiteral(" role=\"menu\"");

WriteLiteral(" aria-labelledby=\"UserInformationDialog\"");

WriteLiteral(" ng-class=\"{ \'ismodal\': LinkDropdown.isInModal }\"");

WriteLiteral(">\r\n\r\n");



            
            #line 5 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
 if (Model.IsValidUser == true)
{

            
            #line default
            #line hidden
WriteLiteral("        <pz-user-information-header");

WriteLiteral(" class=\"pz-user-information-header clearfix\"");

WriteAttribute("facet-name", Tuple.Create(" facet-name=\"", 586), Tuple.Create("\"", 636)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 599), Tuple.Create<System.Object, System.Int32>(Model.HeaderFacetView.FacetType.Name
            
            #line default
            #line hidden
, 599), false)
);

WriteAttribute("facet-view-key", Tuple.Create(" facet-view-key=\"", 637), Tuple.Create("\"", 680)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 654), Tuple.Create<System.Object, System.Int32>(Model.HeaderFacetView.Key
            
            #line default
            #line hidden
, 654), false)
);

WriteAttribute("user-key", Tuple.Create(" user-key=\"", 681), Tuple.Create("\"", 713)
            
            #line 7 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 692), Tuple.Create<System.Object, System.Int32>(Model.User.OriginKey
            
            #line default
            #line hidden
, 692), false)
);

WriteLiteral("></pz-user-information-header>\r\n");



            
            #line 8 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
  
        if (!Model.ShowTrailingInformation)
        {

            
            #line default
            #line hidden
WriteLiteral("            <div");

WriteLiteral(" class=\"pz-user-information-collapse PZ-Details-Group-Header-RightIcon\"");

WriteLiteral(" ng-click=\"collapsed = !collapsed\"");

WriteLiteral(" ng-class=\"{ \'PZ-Details-Group-Header-Closed\': collapsed }\"");

WriteLiteral("></div>\r\n");



            
            #line 12 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
        }

            
            #line default
            #line hidden
WriteLiteral("        <pz-user-information-content");

WriteLiteral(" uib-collapse=\"collapsed\"");

WriteLiteral(" is-collapsed=\"false\"");

WriteLiteral(">\r\n\r\n            <uib-tabset");

WriteLiteral(" active=\"active\"");

WriteLiteral(">\r\n");



            
            #line 14 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
         int index = 0; 
            
            #line default
            #line hidden
WriteLiteral("\r\n");



            
            #line 17 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
             foreach (var FacetView in Model.FacetViews)
            {
                
            
            #line default
            #line hidden
WriteLiteral("                    <uib-tab");

WriteAttribute("index", Tuple.Create(" index=\"", 1285), Tuple.Create("\"", 1299)
            
            #line 19 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 1293), Tuple.Create<System.Object, System.Int32>(index
            
            #line default
            #line hidden
, 1293), false)
);

WriteAttribute("heading", Tuple.Create(" heading=\"", 1300), Tuple.Create("\"", 1391)
            
            #line 19 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 1310), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FacetView, ((Evvitor.Base.Framework.Services.ContextService.ContextBase)Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext).Storage, (System.Globalization.CultureInfo)(null), Evvitor.Base.Framework.FrameworkServices.Configuration.CultureVariant.Standard, null)
            
            #line default
            #line hidden
, 1310), false)
);

WriteLiteral(">\r\n\r\n                        <div");

WriteLiteral(" ng-controller=\"pz.sy.base.facetview.insert\"");

WriteLiteral(">\r\n                            <div");

WriteAttribute("ng-init", Tuple.Create(" ng-init=\"", 1504), Tuple.Create("\"", 1622)
, Tuple.Create(Tuple.Create("", 1514), Tuple.Create("init(\'", 1514), true)
            
            #line 21 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 1520), Tuple.Create<System.Object, System.Int32>(FacetView.Key
            
            #line default
            #line hidden
, 1520), false)
, Tuple.Create(Tuple.Create("", 1534), Tuple.Create("\',", 1534), true)
, Tuple.Create(Tuple.Create(" ", 1536), Tuple.Create("\'", 1537), true)
            
            #line 21 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 1538), Tuple.Create<System.Object, System.Int32>(FacetView.FacetType.Name
            
            #line default
            #line hidden
, 1538), false)
, Tuple.Create(Tuple.Create("", 1563), Tuple.Create("\',", 1563), true)
, Tuple.Create(Tuple.Create(" ", 1565), Tuple.Create("\'", 1566), true)
            
            #line 21 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 1567), Tuple.Create<System.Object, System.Int32>(Model.User.OriginKey
            
            #line default
            #line hidden
, 1567), false)
, Tuple.Create(Tuple.Create("", 1588), Tuple.Create("\',", 1588), true)
, Tuple.Create(Tuple.Create(" ", 1590), Tuple.Create("LinkDropdown.linkDropdownScope)", 1591), true)
);

WriteLiteral(">\r\n                                <pz-property-grid");

WriteLiteral(" class=\"modal-propertygrid\"");

WriteLiteral("></pz-property-grid>\r\n                            </div>\r\n\r\n");



            
            #line 24 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                            
            
            #line default
            #line hidden
            
            #line 24 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                             if (index == 0 && Model.ShowTrailingInformation)
                            {

            
            #line default
            #line hidden
WriteLiteral("                                <div>\r\n\r\n                                    <div");

WriteLiteral(" class=\"modal-propertygrid PZ-Property-Grid-Container\"");

WriteLiteral(">\r\n\r\n");



            
            #line 28 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                         
                                        var languages = Model.Cultures.ToList();
                                    

            
            #line default
            #line hidden
WriteLiteral("                            <div");

WriteLiteral(" class=\"PZ-PropertyGrid-Data\"");

WriteLiteral(">\r\n                                <fieldset");

WriteLiteral(" class=\"PZ-UserInformationDialog-Languages\"");

WriteLiteral(">\r\n                                    <legend>");

            
            #line 34 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                       Write(System.Web.LocalizationHelpers.Localize("DefaultStorageLanguage"));

            
            #line default
            #line hidden
WriteLiteral("</legend>\r\n                                    <div");

WriteLiteral(" class=\"PZ-PropertyGridContent\"");

WriteLiteral(">\r\n                                        <div");

WriteLiteral(" class=\"PZ-Details-AttributeContainer\"");

WriteLiteral(">\r\n                                            <div");

WriteLiteral(" class=\"PZ-ToolbarDialogContentLink\"");

WriteLiteral(">\r\n                                                <div");

WriteLiteral(" data-pz-url=\"PZ.Sy.Std.Navigation.changeCulture(");

            
            #line 38 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                     Write(Model.DefaultCulture.LCID);

            
            #line default
            #line hidden
WriteLiteral(")\"");

WriteLiteral(" data-pz-action=\"ClientScript\"");

WriteLiteral(" data-pz-canexecute=\"\"");

WriteLiteral(" data-win-voice=\"{ phrase: \'");

            
            #line 38 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                                                           Write(System.Web.LocalizationHelpers.Localize(String.Format("_Culture_{0}", Model.DefaultCulture.LCID)));

            
            #line default
            #line hidden
WriteLiteral("\' }\"");

WriteLiteral(">\r\n                                                    <span");

WriteAttribute("class", Tuple.Create(" class=\"", 2843), Tuple.Create("\"", 2908)
            
            #line 39 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 2851), Tuple.Create<System.Object, System.Int32>(String.Format("_Culture_{0}", Model.DefaultCulture.LCID)
            
            #line default
            #line hidden
, 2851), false)
);

WriteLiteral(">");

            
            #line 39 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                Write(Model.DefaultCulture.NativeName);

            
            #line default
            #line hidden
WriteLiteral(" (");

            
            #line 39 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                                 Write(Model.DefaultCulture.EnglishName);

            
            #line default
            #line hidden
WriteLiteral(") (");

            
            #line 39 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                                                                        Write(Model.DefaultCulture.LCID);

            
            #line default
            #line hidden
WriteLiteral(")</span>\r\n                                                </div>\r\n                                            </div>\r\n                                        </div>\r\n                                    </div>\r\n                                </fieldset>\r\n");



            
            #line 45 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                
            
            #line default
            #line hidden
WriteLiteral("\r\n");



            
            #line 46 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                 if (languages.Count > 0)
                                {

            
            #line default
            #line hidden
WriteLiteral("                                <fieldset");

WriteLiteral(" class=\"PZ-UserInformationDialog-Languages\"");

WriteLiteral(">\r\n                                    <legend>");

            
            #line 48 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                       Write(System.Web.LocalizationHelpers.Localize("Languages"));

            
            #line default
            #line hidden
WriteLiteral("</legend>\r\n                                    <div");

WriteLiteral(" class=\"PZ-PropertyGridContent\"");

WriteLiteral(">\r\n                                        <div");

WriteLiteral(" class=\"PZ-Details-AttributeContainer\"");

WriteLiteral(">\r\n");



            
            #line 51 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                             
                                            foreach (var c in languages)
                                            {

            
            #line default
            #line hidden
WriteLiteral("                                                <div");

WriteLiteral(" class=\"PZ-ToolbarDialogContentLink\"");

WriteLiteral(">\r\n                                                    <div");

WriteLiteral(" data-pz-url=\"PZ.Sy.Std.Navigation.changeCulture(");

            
            #line 54 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                             Write(c.LCID);

            
            #line default
            #line hidden
WriteLiteral(")\"");

WriteLiteral(" data-pz-action=\"ClientScript\"");

WriteLiteral(" data-pz-canexecute=\"\"");

WriteLiteral(" data-win-voice=\"{ phrase: \'");

            
            #line 54 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                                                           Write(System.Web.LocalizationHelpers.Localize(String.Format("_Culture_{0}", c.LCID)));

            
            #line default
            #line hidden
WriteLiteral("\' }\"");

WriteLiteral(">\r\n                                                        <span");

WriteAttribute("class", Tuple.Create(" class=\"", 4399), Tuple.Create("\"", 4451)
            
            #line 55 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 4407), Tuple.Create<System.Object, System.Int32>(String.Format("_Culture_{0}", c.LCID)
            
            #line default
            #line hidden
, 4407), false)
);

WriteLiteral(">");

            
            #line 55 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                               Write(c.NativeName);

            
            #line default
            #line hidden
WriteLiteral(" (");

            
            #line 55 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                  Write(c.EnglishName);

            
            #line default
            #line hidden
WriteLiteral(") (");

            
            #line 55 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                Write(c.LCID);

            
            #line default
            #line hidden
WriteLiteral(")</span>\r\n                                                    </div>\r\n                                                </div>\r\n");



            
            #line 58 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                            }

            
            #line default
            #line hidden
WriteLiteral("                                        </div>\r\n                                    </div>\r\n                                </fieldset>\r\n");



            
            #line 63 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                }

            
            #line default
            #line hidden
WriteLiteral("                                ");



            
            #line 65 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                           var additionalLanguages = Model.AdditionalCultures.ToList(); 
            
            #line default
            #line hidden
WriteLiteral("\r\n");



            
            #line 66 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                 if (additionalLanguages.Count > 0)
                                {

            
            #line default
            #line hidden
WriteLiteral("                                <fieldset");

WriteLiteral(" class=\"PZ-UserInformationDialog-Languages\"");

WriteLiteral(">\r\n                                    <legend>\r\n");



            
            #line 69 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                        
            
            #line default
            #line hidden
WriteLiteral("                                        ");

            
            #line 70 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                   Write(System.Web.LocalizationHelpers.Localize("AdditionalLanguages"));

            
            #line default
            #line hidden
WriteLiteral("\r\n                                        <div");

WriteLiteral(" class=\"PZ-Details-Group-Header-LeftIcon PZ-Details-Group-Header-Closed\"");

WriteLiteral("></div>\r\n                                        <div");

WriteLiteral(" class=\"PZ-Details-Group-Header-RightIcon PZ-Details-Group-Header-Closed\"");

WriteLiteral("></div>\r\n                                    </legend>\r\n                                    <div");

WriteLiteral(" class=\"PZ-PropertyGridContent\"");

WriteLiteral(" style=\"display: none;\"");

WriteLiteral(">\r\n                                        <div");

WriteLiteral(" class=\"PZ-Details-AttributeContainer\"");

WriteLiteral(">\r\n");



            
            #line 74 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                             
                                            foreach (var c in additionalLanguages)
                                            {

            
            #line default
            #line hidden
WriteLiteral("                                                <div");

WriteLiteral(" class=\"PZ-ToolbarDialogContentLink\"");

WriteLiteral(">\r\n                                                    <div");

WriteLiteral(" data-pz-url=\"PZ.Sy.Std.Navigation.changeCulture(");

            
            #line 77 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                             Write(c.LCID);

            
            #line default
            #line hidden
WriteLiteral(")\"");

WriteLiteral(" data-pz-action=\"ClientScript\"");

WriteLiteral(" data-pz-canexecute=\"\"");

WriteLiteral(" data-win-voice=\"{ phrase: \'");

            
            #line 77 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                                                           Write(System.Web.LocalizationHelpers.Localize(String.Format("_Culture_{0}", c.LCID)));

            
            #line default
            #line hidden
WriteLiteral("\' }\"");

WriteLiteral(">\r\n                                                        <span");

WriteAttribute("class", Tuple.Create(" class=\"", 6396), Tuple.Create("\"", 6448)
            
            #line 78 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 6404), Tuple.Create<System.Object, System.Int32>(String.Format("_Culture_{0}", c.LCID)
            
            #line default
            #line hidden
, 6404), false)
);

WriteLiteral(">");

            
            #line 78 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                               Write(c.NativeName);

            
            #line default
            #line hidden
WriteLiteral(" (");

            
            #line 78 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                  Write(c.EnglishName);

            
            #line default
            #line hidden
WriteLiteral(") (");

            
            #line 78 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                Write(c.LCID);

            
            #line default
            #line hidden
WriteLiteral(")</span>\r\n                                                    </div>\r\n                                                </div>\r\n");



            
            #line 81 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                            }

            
            #line default
            #line hidden
WriteLiteral("                                        </div>\r\n                                    </div>\r\n                                </fieldset>\r\n");



            
            #line 87 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                }

            
            #line default
            #line hidden
WriteLiteral("                                <fieldset");

WriteLiteral(" class=\"PZ-UserInformationDialog-Information\"");

WriteLiteral(">\r\n                                    <legend>Informationen</legend>\r\n                                    <div");

WriteLiteral(" class=\"PZ-PropertyGridContent\"");

WriteLiteral(">\r\n                                        <div");

WriteLiteral(" class=\"PZ-Details-AttributeContainer\"");

WriteLiteral(">\r\n");



            
            #line 91 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                             
                                            foreach (var menuItem in Model.MenuItems)
                                            {
                                               
            
            #line default
            #line hidden
            
            #line 93 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                          Type myType = menuItem.UrlFormat.GetType();
                                                System.Reflection.PropertyInfo prop = myType?.GetProperty("lcid");
                                      

            
            #line default
            #line hidden
            
            #line 95 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                       if (prop?.GetValue(menuItem.UrlFormat, null) == null)
                                               {


            
            #line default
            #line hidden
WriteLiteral("                                                    <div");

WriteAttribute("class", Tuple.Create(" class=\"", 7849), Tuple.Create("\"", 7871)
            
            #line 98 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 7857), Tuple.Create<System.Object, System.Int32>(menuItem.CssClass
            
            #line default
            #line hidden
, 7857), false)
);

WriteLiteral(">\r\n");



            
            #line 99 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                            
            
            #line default
            #line hidden
            
            #line 99 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                              switch (menuItem.Type)
                                                                {
                                                                    case Evvitor.Web.Interfaces.MenuItemType.Button:
                                                                        string url = String.Empty;
                                                                        if (Model.ParentViewContext != null)
                                                                        {
                                                                            url = System.Web.LayoutHelpers.Url(Model.ParentViewContext, menuItem.UrlFormat, null);
                                                                        }
                                                                        else if (Model.ParentControllerContext != null)
                                                                        {
                                                                            url = System.Web.LayoutHelpers.Url(Model.ParentControllerContext, menuItem.UrlFormat, null);
                                                                        }

            
            #line default
            #line hidden
WriteLiteral("                                                                <div");

WriteLiteral(" data-pz-url=\"");

            
            #line 110 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                     Write(url);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-pz-action=\"");

            
            #line 110 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                               Write(menuItem.ActionType.ToString());

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-pz-canexecute=\"");

            
            #line 110 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                  Write(menuItem.CanExecuteScript);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-win-voice=\"{ phrase: \'");

            
            #line 110 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                                                                           Write(System.Web.LocalizationHelpers.Localize(menuItem.TitleKey));

            
            #line default
            #line hidden
WriteLiteral("\' }\"");

WriteLiteral(">\r\n                                                                    <span");

WriteAttribute("class", Tuple.Create(" class=\"", 9247), Tuple.Create("\"", 9269)
            
            #line 111 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 9255), Tuple.Create<System.Object, System.Int32>(menuItem.TitleKey
            
            #line default
            #line hidden
, 9255), false)
);

WriteAttribute("title", Tuple.Create(" title=\"", 9270), Tuple.Create("\"", 9309)
            
            #line 111 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
, Tuple.Create(Tuple.Create("", 9278), Tuple.Create<System.Object, System.Int32>(System.Web.LocalizationHelpers.Localize(menuItem.DescriptionKey)
            
            #line default
            #line hidden
, 9278), false)
);

WriteLiteral(">");

            
            #line 111 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                                                                      Write(System.Web.LocalizationHelpers.Localize(menuItem.TitleKey));

            
            #line default
            #line hidden
WriteLiteral("</span>\r\n                                                                </div>\r\n");



            
            #line 113 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                        break;
                                                                    case Evvitor.Web.Interfaces.MenuItemType.Separator:
                                                                        

            
            #line default
            #line hidden
WriteLiteral("                                                                <span");

WriteAttribute("title", Tuple.Create(" title=\"", 10214), Tuple.Create("\"", 10253)
            
            #line 115 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                     , Tuple.Create(Tuple.Create("", 10222), Tuple.Create<System.Object, System.Int32>(System.Web.LocalizationHelpers.Localize(menuItem.DescriptionKey)
            
            #line default
            #line hidden
, 10222), false)
);

WriteLiteral(">");

            
            #line 115 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                                                           Write(Html.Raw(System.Web.LocalizationHelpers.Localize(menuItem.TitleKey)));

            
            #line default
            #line hidden
WriteLiteral("</span>\r\n");



            
            #line 116 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                        break;

            
            #line 118 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                            }

            
            #line default
            #line hidden
WriteLiteral("                                                    </div>\r\n");



            
            #line 120 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                               }
            
            #line default
            #line hidden

            
            #line 121 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                            }

            
            #line default
            #line hidden
WriteLiteral("                                        </div>\r\n                                    </div>\r\n                                </fieldset>\r\n\r\n                                        </div>\r\n\r\n                                    </div>\r\n\r\n                                </div>\r\n");



            
            #line 130 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                            }

            
            #line default
            #line hidden
WriteLiteral("\r\n\r\n\r\n                        </div>\r\n\r\n\r\n\r\n                    </uib-tab>\r\n");



            
            #line 139 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                ++index; 
            }

            
            #line default
            #line hidden
WriteLiteral("\r\n            </uib-tabset>\r\n\r\n");



            
            #line 143 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
            if (Model.ShowTrailingInformation)
            {

            
            #line default
            #line hidden
WriteLiteral("                <div");

WriteLiteral(" class=\"PZ-ToolbarDialogFooter\"");

WriteLiteral(">\r\n                    <span");

WriteLiteral(" class=\"PZ-ToolbarDialogFooterText\"");

WriteLiteral(">\r\n");



            
            #line 146 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                         
            
            #line default
            #line hidden
WriteLiteral("                        ");

            
            #line 147 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                   Write(Model.UserProxy.Name);

            
            #line default
            #line hidden
WriteLiteral("\r\n                    </span>\r\n                    <div");

WriteLiteral(" class=\"PZ-ToolbarDialogContentLink\"");

WriteLiteral(">\r\n                        <div");

WriteLiteral(" data-pz-url=\"PZ.Sy.Std.Navigation.logout()\"");

WriteLiteral(" data-pz-action=\"ClientScript\"");

WriteLiteral(" data-pz-canexecute=\"\"");

WriteLiteral(">\r\n                            <span");

WriteLiteral(" class=\"PZ-ToolbarDialogContentLinkFooterText PZ-ToolbarDialogContentLinkFooterText" +
"-Logout\"");

WriteAttribute("title", Tuple.Create(" title=\"", 11623), Tuple.Create("\"", 11660)
, Tuple.Create(Tuple.Create("", 11631), Tuple.Create<System.Object, System.Int32>(System.Web.LocalizationHelpers.Localize("LogoutTooltip")
, 11631), false)
);

WriteLiteral(">");

            
            #line 150 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
                                                                                        Write(System.Web.LocalizationHelpers.Localize("Logout"));

            
            #line default
            #line hidden
WriteLiteral("</span>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n");



            
            #line 154 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
            }

            
            #line default
            #line hidden
WriteLiteral("\r\n        </pz-user-information-content>\r\n");



            
            #line 156 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
        }
                     else
        {

            
            #line default
            #line hidden
WriteLiteral("        <p>");

            
            #line 158 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
      Write(System.Web.LocalizationHelpers.Localize("NoValidEvvitorUser"));

            
            #line default
            #line hidden
WriteLiteral("</p>\r\n");



            
            #line 159 "..\..\Areas\BasePlugin\Views\Dialogs\UserInformation.cshtml"
        }

            
            #line default
            #line hidden
WriteLiteral("\r\n");

WriteLiteral("</div>\r\n");

        }
    }
}
#pragma warning restore 1591
