#pragma warning disable 1591
namespace ASP
{
    using System;

    [System.CodeDom.Compiler.GeneratedCode("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Dialogs/LinkDialog.cshtml")]
public class _Areas_BasePlugin_Views_Dialogs_LinkDialog_cshtml : System.Web.Mvc.WebViewPage<
Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models.LinkDialogModel>
{
    public _Areas_BasePlugin_Views_Dialogs_LinkDialog_cshtml()
    {
    }
    public override void Execute()
    {

WriteLiteral(" \r\n<div>\r\n    <div id=\"DialogHeader\" class=\"modal-header TopNavigationBar\">\r\n        <button " +
"type=\"button\" class=\"btn close\" ng-disabled=\"pzLinkDialog.buttonDisabled\" ng-clic" +
"k=\"pzLinkDialog.cancel();\" aria-hidden=\"true\">&times;</button>\r\n        <span class" +
"=\"modal-title PZ-Dialog-Header-FirstRow\">{{::pzLinkDialog.title}}</span>\r\n        <" +
"ul class=\"PZ-Dialog-Header-Selection\">\r\n            <!-- Links -->\r\n            <li id" +
"=\"Default\"><a class=\"NavigationButton MenuButton\" ng-click=\"pzLinkDialog.setFilePro" +
"tocol(null)\" ng-class=\"{ TopNavigationBarLinkFocus: (pzLinkDialog.currentFileProtocol" +
" == null)}\">Link</a></li>\r\n            <!-- Other file protocols -->\r\n");

            
            #line 12 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
 foreach (var fileProtocol in Model.FileProtocols)
            {

            
            #line default
            #line hidden
WriteLiteral("                <!-- Temporary storage template hack -->\r\n                <li");

WriteAttribute("id", Tuple.Create(" id=\"", 1082), Tuple.Create("\"", 1106)
            
            #line 14 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 1087), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 1087), false)
);

WriteLiteral("><a class=\"NavigationButton MenuButton\" ng-if=\"pzLinkDialog.showFileProtocols" +
"\"");

WriteAttribute("ng-click", Tuple.Create(" ng-click=\"", 1185), Tuple.Create("\"", 1247)
, Tuple.Create(Tuple.Create("", 1196), Tuple.Create("pzLinkDialog.setFileProtocol(\'", 1196), true)
            
            #line 14 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
          , Tuple.Create(Tuple.Create("", 1226), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 1226), false), Tuple.Create(Tuple.Create("", 1245), Tuple.Create("\')", 1245), true));

WriteAttribute("ng-class", Tuple.Create(" ng-class=\"", 1248), Tuple.Create("\"", 1348)
, Tuple.Create(Tuple.Create("", 1259), Tuple.Create("{", 1259), true)
, Tuple.Create(Tuple.Create(" ", 1260), Tuple.Create("TopNavigationBarLinkFocus:", 1261), true)
, Tuple.Create(Tuple.Create(" ", 1287), Tuple.Create("(pzLinkDialog.currentFileProtocol", 1288), true)
, Tuple.Create(Tuple.Create(" ", 1321), Tuple.Create("==", 1322), true)
, Tuple.Create(Tuple.Create(" ", 1324), Tuple.Create("\'", 1325), true)
            
            #line 14 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 1326), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 1326), false), Tuple.Create(Tuple.Create("", 1345), Tuple.Create("\')}", 1345), true));

WriteLiteral(">");

            
            #line 14 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                                                                                                                                                                                                                                                                                                                                     Write(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(fileProtocol, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage, null, Evvitor.Base.Framework.FrameworkServices.Configuration.CultureVariant.Standard, null));

            
            #line default
            #line hidden
WriteLiteral("</a></li>\r\n");

            
            #line 15 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
            }

            
            #line default
            #line hidden
WriteLiteral("            <!-- Configured filepickers -->\r\n");

            
            #line 18 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
 foreach (var filePicker in Model.FilePickers)
            {

            
            #line default
            #line hidden
WriteLiteral("                <li");

WriteAttribute("id", Tuple.Create(" id=\"", 1636), Tuple.Create("\"", 1655)
            
            #line 20 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 1641), Tuple.Create<System.Object, System.Int32>(filePicker.Id
            
            #line default
            #line hidden
, 1641), false)
);

WriteLiteral("><a class=\"NavigationButton MenuButton\"  ng-if=\"pzLinkDialog.showFileProtocols" +
"\"");

WriteAttribute("ng-click", Tuple.Create(" ng-click=\"", 1735), Tuple.Create("\"", 1794)
, Tuple.Create(Tuple.Create("", 1746), Tuple.Create("pzLinkDialog.setFileProtocol(\'", 1746), true)
            
            #line 20 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
              , Tuple.Create(Tuple.Create("", 1776), Tuple.Create<System.Object, System.Int32>(filePicker.Id
            
            #line default
            #line hidden
, 1776), false), Tuple.Create(Tuple.Create("", 1792), Tuple.Create("\')", 1792), true));

WriteAttribute("ng-class", Tuple.Create(" ng-class=\"", 1795), Tuple.Create("\"", 1892)
, Tuple.Create(Tuple.Create("", 1806), Tuple.Create("{", 1806), true)
, Tuple.Create(Tuple.Create(" ", 1807), Tuple.Create("TopNavigationBarLinkFocus:", 1808), true)
, Tuple.Create(Tuple.Create(" ", 1834), Tuple.Create("(pzLinkDialog.currentFileProtocol", 1835), true)
, Tuple.Create(Tuple.Create(" ", 1868), Tuple.Create("==", 1869), true)
, Tuple.Create(Tuple.Create(" ", 1871), Tuple.Create("\'", 1872), true)
            
            #line 20 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 1873), Tuple.Create<System.Object, System.Int32>(filePicker.Id
            
            #line default
            #line hidden
, 1873), false), Tuple.Create(Tuple.Create("", 1889), Tuple.Create("\')}", 1889), true));

WriteLiteral(">");

            
            #line 20 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                                                                                                                                                                                                                         Write(filePicker.Id);

            
            #line default
            #line hidden
WriteLiteral("</a></li>\r\n");

            
            #line 21 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
            }

            
            #line default
            #line hidden
WriteLiteral("        </ul>\r\n\r\n    </div>\r\n    <!-- Links -->\r\n    <pz-link-dialog-link id=\"DialogContent\" class=\"modal-body PZ-LinkDialog-Content\" ng-show=\"pzLinkDialog.currentFileProtocol == null\"");

WriteAttribute("title-text", Tuple.Create("\r\n                         title-text=\"", 2118), Tuple.Create("\"", 2207)
            
            #line 27 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 2157), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.AttachmentDialogLinkTitle
            
            #line default
            #line hidden
, 2157), false)
);

WriteAttribute("url-text", Tuple.Create("\r\n                         url-text=\"", 2208), Tuple.Create("\"", 2293)
            
            #line 28 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 2245), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.AttachmentDialogLinkUrl
            
            #line default
            #line hidden
, 2245), false)
);

WriteLiteral(">     \r\n    </pz-link-dialog-link>\r\n    <!-- Other file protocols -->\r\n");

            
            #line 31 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
 foreach (var fileProtocol in Model.FileProtocols)
    {
        var canAdd = fileProtocol.GetInstance(null).CanAdd;
        if (canAdd)
        {

            
            #line default
            #line hidden
WriteLiteral("                <pz-link-dialog-upload");

WriteAttribute("id", Tuple.Create(" id=\"", 2585), Tuple.Create("\"", 2617)
            
            #line 35 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 2590), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 2590), false), Tuple.Create(Tuple.Create("", 2609), Tuple.Create("_Content", 2609), true)
);

WriteLiteral("\r\n                                       class=\"modal-body PZ-LinkDialog-Content\"" +
"\r\n                                       ng-if=\"pzLinkDialog.showFileProtocol" +
"s\"");

WriteAttribute("ng-show", Tuple.Create("\r\n                                       ng-show=\"", 2778), Tuple.Create("\"", 2885)
, Tuple.Create(Tuple.Create("", 2828), Tuple.Create("pzLinkDialog.currentFileProtocol", 2828), true)
, Tuple.Create(Tuple.Create(" ", 2860), Tuple.Create("==", 2861), true)
, Tuple.Create(Tuple.Create(" ", 2863), Tuple.Create("\'", 2864), true)
            
            #line 37 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 2865), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 2865), false), Tuple.Create(Tuple.Create("", 2884), Tuple.Create("\'", 2884), true));

WriteAttribute("file-protocol", Tuple.Create("\r\n                                       file-protocol=\"", 2886), Tuple.Create("\"", 2961)
            
            #line 38 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 2942), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 2942), false)
);

WriteAttribute("title-text", Tuple.Create("\r\n                                       title-text=\"", 2962), Tuple.Create("\"", 3065)
            
            #line 39 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 3015), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.AttachmentDialogLinkTitle
            
            #line default
            #line hidden
, 3015), false)
);

WriteAttribute("address-text", Tuple.Create("\r\n                                       address-text=\"", 3066), Tuple.Create("\"", 3169)
            
            #line 40 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 3121), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.AttachmentDialogLinkUrl
            
            #line default
            #line hidden
, 3121), false)
);

WriteAttribute("or-text", Tuple.Create("\r\n                                       or-text=\"", 3170), Tuple.Create("\"", 3263)
            
            #line 41 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 3220), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.AttachmentDialogOr
            
            #line default
            #line hidden
, 3220), false)
);

WriteAttribute("drop-here-text", Tuple.Create("\r\n                                       drop-here-text=\"", 3264), Tuple.Create("\"", 3370)
            
            #line 42 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 3321), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.AttachmentDialogDropHere
            
            #line default
            #line hidden
, 3321), false)
);

WriteAttribute("click-here-text", Tuple.Create("\r\n                                       click-here-text=\"", 3371), Tuple.Create("\"", 3479)
            
            #line 43 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 3429), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.AttachmentDialogClickHere
            
            #line default
            #line hidden
, 3429), false)
);

WriteLiteral(">\r\n                </pz-link-dialog-upload>\r\n");

            
            #line 45 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
        }
        else
        {

            
            #line default
            #line hidden
WriteLiteral("                <pz-link-dialog-file-protocol");

WriteAttribute("id", Tuple.Create(" id=\"", 3618), Tuple.Create("\"", 3650)
            
            #line 47 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 3623), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 3623), false), Tuple.Create(Tuple.Create("", 3642), Tuple.Create("_Content", 3642), true)
);

WriteLiteral(" class=\"modal-body PZ-LinkDialog-Content\"" +
" ng-if=\"pzLinkDialog.showFileProtocols\"");

WriteAttribute("ng-show", Tuple.Create(" ng-show=\"", 3731), Tuple.Create("\"", 3798)
, Tuple.Create(Tuple.Create("", 3741), Tuple.Create("pzLinkDialog.currentFileProtocol", 3741), true)
, Tuple.Create(Tuple.Create(" ", 3773), Tuple.Create("==", 3774), true)
, Tuple.Create(Tuple.Create(" ", 3776), Tuple.Create("\'", 3777), true)
            
            #line 48 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 3778), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 3778), false), Tuple.Create(Tuple.Create("", 3797), Tuple.Create("\'", 3797), true));

WriteAttribute("file-protocol", Tuple.Create(" file-protocol=\"", 3799), Tuple.Create("\"", 3834)
            
            #line 48 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                                                                                     , Tuple.Create(Tuple.Create("", 3815), Tuple.Create<System.Object, System.Int32>(fileProtocol.Key
            
            #line default
            #line hidden
, 3815), false)
);

WriteAttribute("can-add", Tuple.Create(" can-add=\"", 3835), Tuple.Create("\"", 3875)
            
            #line 48 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                                        , Tuple.Create(Tuple.Create("", 3845), Tuple.Create<System.Object, System.Int32>(canAdd.ToString().ToLower()
            
            #line default
            #line hidden
, 3845), false)
);

WriteLiteral("></pz-link-dialog-file-protocol>\r\n");

            
            #line 49 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
        }
    }

            
            #line default
            #line hidden
WriteLiteral("    ");

            
            #line 50 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
 foreach (var filePicker in Model.FilePickers)
    {

            
            #line default
            #line hidden
WriteLiteral("        <pz-link-dialog-file-picker");

WriteAttribute("id", Tuple.Create(" id=\"", 4038), Tuple.Create("\"", 4067)
            
            #line 52 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 4043), Tuple.Create<System.Object, System.Int32>(filePicker.Id
            
            #line default
            #line hidden
, 4043), false), Tuple.Create(Tuple.Create("", 4059), Tuple.Create("_Content", 4059), true)
);

WriteLiteral("\r\n                                    class=\"modal-body PZ-LinkDialog-Content\"" +
"\r\n                                    ng-if=\"pzLinkDialog.showFileProtocol" +
"s\"");

WriteAttribute("ng-show", Tuple.Create("\r\n                                    ng-show=\"", 4222), Tuple.Create("\"", 4323)
, Tuple.Create(Tuple.Create("", 4269), Tuple.Create("pzLinkDialog.currentFileProtocol", 4269), true)
, Tuple.Create(Tuple.Create(" ", 4301), Tuple.Create("==", 4302), true)
, Tuple.Create(Tuple.Create(" ", 4304), Tuple.Create("\'", 4305), true)
            
            #line 53 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 4306), Tuple.Create<System.Object, System.Int32>(filePicker.Id
            
            #line default
            #line hidden
, 4306), false), Tuple.Create(Tuple.Create("", 4322), Tuple.Create("\'", 4322), true));

WriteAttribute("file-protocol", Tuple.Create("\r\n                                    file-protocol=\"", 4324), Tuple.Create("\"", 4393)
            
            #line 54 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 4377), Tuple.Create<System.Object, System.Int32>(filePicker.Id
            
            #line default
            #line hidden
, 4377), false)
);

WriteAttribute("application-url", Tuple.Create("\r\n                                    application-url=\"", 4394), Tuple.Create("\"", 4466)
            
            #line 55 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
, Tuple.Create(Tuple.Create("", 4449), Tuple.Create<System.Object, System.Int32>(filePicker.Url
            
            #line default
            #line hidden
, 4449), false)
);

WriteLiteral("\r\n                                    polling-url = \"");

            
            #line 56 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                Write(filePicker.PollingUrl);

            
            #line default
            #line hidden
WriteLiteral("\"\r\n                                    polling-interval = \"");

            
            #line 57 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                  Write(filePicker.PollingInterval);

            
            #line default
            #line hidden
WriteLiteral("\"\r\n                                    >\r\n        </pz-link-dialog-file-picker>     \r\n");

            
            #line 59 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
    }

            
            #line default
            #line hidden
WriteLiteral("<div class=\"modal-footer\">\r\n    ");

WriteLiteral("\r\n\r\n    <button type=\"button\" ng-if=\"pzLinkDialog.isFileProtocol()\" ng-disabled" +
"=\"pzLinkDialog.buttonDisabled || pzLinkDialog.isOkButtonDisabled()\" ng-click=\"pzLin" +
"kDialog.ok();\" class=\"PZ-ModalDialogButton PZ-Button PZ-Ok\">");

            
            #line 66 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                                                                                                                                                                                                                        Write(System.Web.LocalizationHelpers.Localize("OkButton"));

            
            #line default
            #line hidden
WriteLiteral("</button>\r\n    <button type=\"button\" ng-if=\"!pzLinkDialog.isFileProtocol()\" ng-click" +
"=\"pzLinkDialog.ok();\" class=\"PZ-ModalDialogButton PZ-Button PZ-Ok\">");

            
            #line 67 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                                                                                                                                                                     Write(System.Web.LocalizationHelpers.Localize("OkButton"));

            
            #line default
            #line hidden
WriteLiteral("</button>\r\n    <button type=\"button\" ng-disabled=\"pzLinkDialog.buttonDisabled\" ng-clic" +
"k=\"pzLinkDialog.cancel();\" class=\"PZ-ModalDialogButton PZ-Button PZ-Cancel\">");

            
            #line 68 "..\..\Areas\BasePlugin\Views\Dialogs\LinkDialog.cshtml"
                                                                                                                                                                               Write(System.Web.LocalizationHelpers.Localize("CancelButton"));

            
            #line default
            #line hidden
WriteLiteral("</button>\r\n</div>\r\n    <pz-dialog-modal-content></pz-dialog-modal-content>\r\n</div>");
        }
    }
}
#pragma warning restore 1591
