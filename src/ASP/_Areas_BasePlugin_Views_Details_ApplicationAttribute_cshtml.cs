namespace ASP
{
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
    using System.Web.WebPages;
    using Evvitor;
    using Evvitor.Base.Canvas;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.WebUtilities;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Details/ApplicationAttribute.cshtml")]
    public class _Areas_BasePlugin_Views_Details_ApplicationAttribute_cshtml : System.Web.Mvc.WebViewPage<ApplicationAttribute>
    {

        public _Areas_BasePlugin_Views_Details_ApplicationAttribute_cshtml()
        {
        }

        public override void Execute()
        {
            WriteLiteral("\r\n");

            
            #line 6 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
  
    var model = Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models.PropertyGridGroupModel.FromViewDictionary(ViewData);
    var culture = WebApplication.Current.StorageContext.Method;
    var maxInputLength = 1024 * 512;

    var clazz=Model.Format==DisplayFormat.FullWidth?"PZ-Details-Full-Width":string.Empty;
    var clazz2 = Model.GetApplicationAttributeDataType() == AttributeDataType.Html
        || Model.GetApplicationAttributeDataType() == AttributeDataType.MultiLineText
        || (Model.GetApplicationAttributeDataType() == AttributeDataType.CombinedValue 
        && model.MainModel.ApplicationRole != Role.Viewer) ? "PZ-Details-Label-BlockDisplay" : string.Empty;


    var inputType = model.IsEditorDisabled ? "editordisabledandnotempty" : "iseditorornotempty";

    var currentUser=ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;

    var localizedToolTip = Model.GetLocalizedToolTip(WebApplication.Current.StorageContext.Storage);
    var toolTip = string.IsNullOrWhiteSpace(localizedToolTip) ? string.Empty : "<i class=\"glyphicon glyphicon-info-sign\" title=\"" + HttpUtility.HtmlAttributeEncode(localizedToolTip) + "\"></i>";

    var format = Model.Format;

            
            #line default
            #line hidden

            WriteLiteral("\r\n\r\n<div");

            WriteAttribute("class", Tuple.Create(" class=\"", 1796), Tuple.Create("\"", 1844)
            
            #line 33 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 1804), Tuple.Create("PZ-Details-AttributeContainer", 1804), true)
            
            #line 33 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create(" ", 1833), Tuple.Create<System.Object, System.Int32>(clazz
            
            #line default
            #line hidden
, 1834), false)
);

            WriteLiteral(" data-bind=\"");

            
            #line 33 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                Write(inputType);

            
            #line default
            #line hidden
            WriteLiteral(": Attributes.");

            
            #line 33 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", attributeKind: AttributeKinds.");

            
            #line 33 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(">\r\n");

            
            #line 34 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
    if (format != DisplayFormat.FullWidth)
    {

            
            #line default
            #line hidden

            WriteLiteral("        <label");

            WriteAttribute("class", Tuple.Create(" class=\"", 2009), Tuple.Create("\"", 2048)
            
            #line 36 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 2017), Tuple.Create("PZ-Details-Label", 2017), true)
            
            #line 36 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create(" ", 2033), Tuple.Create<System.Object, System.Int32>(clazz2
            
            #line default
            #line hidden
, 2034), false)
);

            WriteAttribute("for", Tuple.Create(" for=\"", 2049), Tuple.Create("\"", 2075)
, Tuple.Create(Tuple.Create("", 2055), Tuple.Create("Attribute_", 2055), true)
            
            #line 36 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 2065), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 2065), false)
);

            WriteLiteral(">");

            
            #line 36 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                     Write(Model.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage));

            
            #line default
            #line hidden

            
            #line 36 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                         Write(Html.Raw(toolTip));

            
            #line default
            #line hidden
            WriteLiteral("</label>\r\n");

            
            #line 37 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
    }

            
            #line default
            #line hidden
            WriteLiteral("    <!-- TODO: add readonly databindings -->\r\n");

            
            #line 39 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
     switch (Model.GetApplicationAttributeDataType())
    {
        case AttributeDataType.SingleLineText:
            
            #line default
            #line hidden
            
            #line 42 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 2424), Tuple.Create("\"", 2449)
, Tuple.Create(Tuple.Create("", 2429), Tuple.Create("Attribute_", 2429), true)
            
            #line 43 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 2439), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 2439), false)
);

            WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 43 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", linkify: Attributes.");

            
            #line 43 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></span>\r\n");

            
            #line 44 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 2602), Tuple.Create("\"", 2628)
            
            #line 46 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 2614), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 2614), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 2676), Tuple.Create("\"", 2701)
, Tuple.Create(Tuple.Create("", 2681), Tuple.Create("Attribute_", 2681), true)
            
            #line 46 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                      , Tuple.Create(Tuple.Create("", 2691), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 2691), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 46 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" type=\"text\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 46 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 46 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 46 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                          Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 2898), Tuple.Create("\"", 2985)
            
            #line 46 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                , Tuple.Create(Tuple.Create("", 2910), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 2910), false)
);

            WriteLiteral(" />\r\n");

            
            #line 47 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 48 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 50 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.Boolean:
            
            #line default
            #line hidden
            
            #line 51 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 3173), Tuple.Create("\"", 3198)
, Tuple.Create(Tuple.Create("", 3178), Tuple.Create("Attribute_", 3178), true)
            
            #line 52 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 3188), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 3188), false)
);

            WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 52 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></span>\r\n");

            
            #line 53 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 3319), Tuple.Create("\"", 3345)
            
            #line 55 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 3331), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 3331), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 3393), Tuple.Create("\"", 3418)
, Tuple.Create(Tuple.Create("", 3398), Tuple.Create("Attribute_", 3398), true)
            
            #line 55 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                      , Tuple.Create(Tuple.Create("", 3408), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 3408), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 55 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" type=\"checkbox\"");

            WriteLiteral(" data-bind=\"checked: Attributes.");

            
            #line 55 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 55 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

            
            #line 55 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                     Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 3647), Tuple.Create("\"", 3734)
            
            #line 55 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                               , Tuple.Create(Tuple.Create("", 3659), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 3659), false)
);

            WriteLiteral(" />\r\n");

            
            #line 56 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 57 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

            
            #line default
            #line hidden

        case AttributeDataType.Integer:
            if (model.IsEditorDisabled)
            {
                WriteLiteral("                <span");

                WriteLiteral(" class=\"PZ-Details-Value\"");

                WriteAttribute("id", Tuple.Create(" id=\"", 3922), Tuple.Create("\"", 3947)
, Tuple.Create(Tuple.Create("", 3927), Tuple.Create("Attribute_", 3927), true)
, Tuple.Create(Tuple.Create("", 3937), Tuple.Create<System.Object, System.Int32>(Model.Key, 3937), false)
);

                WriteLiteral(" data-bind=\"text: Attributes.");

                Write(Model.Key);

                WriteLiteral("\"");

                WriteLiteral("></span>\r\n");
            }
            else
            {
                WriteLiteral("                <input");

                WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 4068), Tuple.Create("\"", 4094)
, Tuple.Create(Tuple.Create("", 4080), Tuple.Create<System.Object, System.Int32>(maxInputLength, 4080), false)
);

                WriteAttribute("id", Tuple.Create(" id=\"", 4095), Tuple.Create("\"", 4120)
, Tuple.Create(Tuple.Create("", 4100), Tuple.Create("Attribute_", 4100), true)
, Tuple.Create(Tuple.Create("", 4110), Tuple.Create<System.Object, System.Int32>(Model.Key, 4110), false)
);

                WriteLiteral(" class=\"PZ-Details-Input PZ-Details-Integer\"");

                WriteLiteral(" data-pz-attribute=\"");

                Write(Model.Key);

                WriteLiteral("\"");

                WriteLiteral(" data-bind=\"value: Attributes.");

                Write(Model.Key);

                WriteLiteral(", spinner: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? false : true), saveattribute: Attributes.");

                Write(Model.Key);

                WriteLiteral(", isreadonly: ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

                Write(model.MainModel.Group.Key);

                WriteLiteral("\'\"");

                WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 4455), Tuple.Create("\"", 4542)
, Tuple.Create(Tuple.Create("", 4467), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage), 4467), false)
);

                WriteLiteral(" />\r\n");
            }
            break;

        
            
            #line 59 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.Float:
            
            #line default
            #line hidden
            
            #line 60 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 4728), Tuple.Create("\"", 4753)
, Tuple.Create(Tuple.Create("", 4733), Tuple.Create("Attribute_", 4733), true)
            
            #line 61 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 4743), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 4743), false)
);

            WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 61 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></span>\r\n");

            
            #line 62 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 4874), Tuple.Create("\"", 4900)
            
            #line 64 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 4886), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 4886), false)
);

            WriteAttribute("id", Tuple.Create(" id=\"", 4901), Tuple.Create("\"", 4926)
, Tuple.Create(Tuple.Create("", 4906), Tuple.Create("Attribute_", 4906), true)
            
            #line 64 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                             , Tuple.Create(Tuple.Create("", 4916), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 4916), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-Float\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 64 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"float: Attributes.");

            
            #line 64 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", spinner: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? false : \'float\'" +
"), saveattribute: Attributes.");

            
            #line 64 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

            
            #line 64 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                             Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 5262), Tuple.Create("\"", 5349)
            
            #line 64 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                                       , Tuple.Create(Tuple.Create("", 5274), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 5274), false)
);

            WriteLiteral(" />\r\n");

            
            #line 65 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 66 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 68 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.Date:
            
            #line default
            #line hidden
            
            #line 69 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 5534), Tuple.Create("\"", 5559)
, Tuple.Create(Tuple.Create("", 5539), Tuple.Create("Attribute_", 5539), true)
            
            #line 70 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 5549), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 5549), false)
);

            WriteLiteral(" data-bind=\"date: Attributes.");

            
            #line 70 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", format: \'d\'\"");

            WriteLiteral("></span>\r\n");

            
            #line 71 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 5693), Tuple.Create("\"", 5719)
            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 5705), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 5705), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 5767), Tuple.Create("\"", 5811)
, Tuple.Create(Tuple.Create("", 5772), Tuple.Create("Attribute", 5772), true)
            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                      , Tuple.Create(Tuple.Create("", 5781), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 5781), false)
, Tuple.Create(Tuple.Create("", 5793), Tuple.Create("_", 5793), true)
            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                        , Tuple.Create(Tuple.Create("", 5794), Tuple.Create<System.Object, System.Int32>(Guid.NewGuid()
            
            #line default
            #line hidden
, 5794), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"date: Attributes.");

            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", format: \'d\', datepicker: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? " +
"false : true), saveattribute: Attributes.");

            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                             Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 6117), Tuple.Create("\"", 6204)
            
            #line 73 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                                               , Tuple.Create(Tuple.Create("", 6129), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 6129), false)
);

            WriteLiteral(" />\r\n");

            
            #line 74 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 75 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 77 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.Time:
            
            #line default
            #line hidden
            
            #line 78 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 6389), Tuple.Create("\"", 6414)
, Tuple.Create(Tuple.Create("", 6394), Tuple.Create("Attribute_", 6394), true)
            
            #line 79 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 6404), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 6404), false)
);

            WriteLiteral(" data-bind=\"time: Attributes.");

            
            #line 79 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", format: \'T\'\"");

            WriteLiteral("></span>\r\n");

            
            #line 80 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 6548), Tuple.Create("\"", 6574)
            
            #line 82 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 6560), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 6560), false)
);

            WriteAttribute("id", Tuple.Create(" id=\"", 6575), Tuple.Create("\"", 6600)
, Tuple.Create(Tuple.Create("", 6580), Tuple.Create("Attribute_", 6580), true)
            
            #line 82 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                             , Tuple.Create(Tuple.Create("", 6590), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 6590), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-Time\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 82 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"time: Attributes.");

            
            #line 82 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", format: \'T\', spinner: \'time\', saveattribute: Attributes.");

            
            #line 82 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

            
            #line 82 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                             Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 6881), Tuple.Create("\"", 6968)
            
            #line 82 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                                       , Tuple.Create(Tuple.Create("", 6893), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 6893), false)
);

            WriteLiteral(" />\r\n");

            
            #line 83 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 84 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 86 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.Timespan:
            
            #line default
            #line hidden
            
            #line 87 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 7157), Tuple.Create("\"", 7182)
, Tuple.Create(Tuple.Create("", 7162), Tuple.Create("Attribute_", 7162), true)
            
            #line 88 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 7172), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 7172), false)
);

            WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 88 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></span>\r\n");

            
            #line 89 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 7303), Tuple.Create("\"", 7329)
            
            #line 91 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 7315), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 7315), false)
);

            WriteAttribute("id", Tuple.Create(" id=\"", 7330), Tuple.Create("\"", 7355)
, Tuple.Create(Tuple.Create("", 7335), Tuple.Create("Attribute_", 7335), true)
            
            #line 91 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                             , Tuple.Create(Tuple.Create("", 7345), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 7345), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-Timespan\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 91 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"timespan: Attributes.");

            
            #line 91 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", spinner: \'timespanspinner\', saveattribute: Attributes.");

            
            #line 91 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

            
            #line 91 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                             Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 7642), Tuple.Create("\"", 7729)
            
            #line 91 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                                       , Tuple.Create(Tuple.Create("", 7654), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 7654), false)
);

            WriteLiteral(" />\r\n");

            
            #line 92 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 93 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 95 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.Timestamp:
            
            #line default
            #line hidden
            
            #line 96 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 7919), Tuple.Create("\"", 7944)
, Tuple.Create(Tuple.Create("", 7924), Tuple.Create("Attribute_", 7924), true)
            
            #line 97 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 7934), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 7934), false)
);

            WriteLiteral(" data-bind=\"datetime: Attributes.");

            
            #line 97 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", format: \'Q\'\"");

            WriteLiteral("></span>\r\n");

            
            #line 98 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 8082), Tuple.Create("\"", 8108)
            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 8094), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 8094), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 8156), Tuple.Create("\"", 8201)
, Tuple.Create(Tuple.Create("", 8161), Tuple.Create("Attribute_", 8161), true)
            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                      , Tuple.Create(Tuple.Create("", 8171), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 8171), false)
, Tuple.Create(Tuple.Create("", 8183), Tuple.Create("_", 8183), true)
            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                        , Tuple.Create(Tuple.Create("", 8184), Tuple.Create<System.Object, System.Int32>(Guid.NewGuid()
            
            #line default
            #line hidden
, 8184), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"datetime: Attributes.");

            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", format: \'Q\', datepicker: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? f" +
"alse : true), saveattribute: Attributes.");

            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                             Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 8511), Tuple.Create("\"", 8598)
            
            #line 100 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                                       , Tuple.Create(Tuple.Create("", 8523), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 8523), false)
);

            WriteLiteral(" />\r\n");

            
            #line 101 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 102 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 104 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.MultiLineText:
            
            #line default
            #line hidden
            
            #line 105 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 8792), Tuple.Create("\"", 8817)
, Tuple.Create(Tuple.Create("", 8797), Tuple.Create("Attribute_", 8797), true)
            
            #line 106 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 8807), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 8807), false)
);

            WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 106 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></span>\r\n");

            
            #line 107 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <textarea");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 8941), Tuple.Create("\"", 8967)
            
            #line 109 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 8953), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 8953), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-MultiLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 9014), Tuple.Create("\"", 9039)
, Tuple.Create(Tuple.Create("", 9019), Tuple.Create("Attribute_", 9019), true)
            
            #line 109 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                       , Tuple.Create(Tuple.Create("", 9029), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 9029), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 109 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 109 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 109 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 109 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                        Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\', autosize: true\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 9240), Tuple.Create("\"", 9327)
            
            #line 109 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                              , Tuple.Create(Tuple.Create("", 9252), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 9252), false)
);

            WriteLiteral("></textarea>\r\n");

            
            #line 110 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 111 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 113 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.SelectionValue:
            
            #line default
            #line hidden
            
            #line 114 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 9531), Tuple.Create("\"", 9556)
, Tuple.Create(Tuple.Create("", 9536), Tuple.Create("Attribute_", 9536), true)
            
            #line 115 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 9546), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 9546), false)
);

            WriteLiteral(" data-bind=\"localizedvalue: Attributes.");

            
            #line 115 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", attribute: \'");

            
            #line 115 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteLiteral(" ></span>\r\n");

            
            #line 116 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <select");

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-Selection\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 9764), Tuple.Create("\"", 9789)
, Tuple.Create(Tuple.Create("", 9769), Tuple.Create("Attribute_", 9769), true)
            
            #line 117 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 9779), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 9779), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 117 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"{\r\n                    \'options\' : SelectionValues.");

            
            #line 118 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(@",
                    'optionsText' : function(v) {
                        return v.DisplayName;
                    },
                    'optionsValue' : function(v) {
                        return v.Name;
                    },
                    'value' : Attributes.");

            
            #line 124 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(@",
                    'optionsCaption' : '");

            
            #line 125 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                             Write("ChooseSelectionValue".Localize());

            
            #line default
            #line hidden
            WriteLiteral(@"',
                        'disable': (ReadOnlyContext() && '");

            
            #line 126 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(@"' !='AT_STATE_1'),
                        'saveattribute': Attributes.");

            
            #line 127 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(@",
                        'groupname': '");

            
            #line 128 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                 Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\r\n                        }\" accesskey=\"");

            
            #line 129 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                          Write(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage));

            
            #line default
            #line hidden
            WriteLiteral("\"></select>\r\n");

            
            #line 130 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 131 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 133 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.CombinedValue:
            
            #line default
            #line hidden
            
            #line 134 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
    var clazz3 = model.MainModel.ApplicationRole == Role.Viewer? "PZ-Details-CombinedValue-Viewer" : string.Empty;

            
            #line default
            #line hidden

            WriteLiteral("            <div");

            WriteAttribute("class", Tuple.Create(" class=\"", 10892), Tuple.Create("\"", 10955)
            
            #line 135 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 10900), Tuple.Create("PZ-Details-CombinedValue", 10900), true)
            
            #line 135 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create(" ", 10924), Tuple.Create<System.Object, System.Int32>(clazz3
            
            #line default
            #line hidden
, 10925), false)
);

            WriteLiteral(">\r\n");

            
            #line 136 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                if (model.IsEditorDisabled)
                {

            
            #line default
            #line hidden

            WriteLiteral("                    <span");

            WriteLiteral(" class=\"PZ-Details-Value-Combined PZ-Details-CombinedValueFloat\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 11117), Tuple.Create("\"", 11154)
, Tuple.Create(Tuple.Create("", 11122), Tuple.Create("Attribute_", 11122), true)
            
            #line 138 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 11132), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 11132), false)
, Tuple.Create(Tuple.Create("", 11144), Tuple.Create("_FloatPart", 11144), true)
);

            WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 138 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(".FloatPart\"");

            WriteLiteral("></span>\r\n");

            WriteLiteral("                    <span");

            WriteLiteral(" class=\"PZ-Details-Value-Combined PZ-Details-CombinedValueSelection\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 11310), Tuple.Create("\"", 11356)
, Tuple.Create(Tuple.Create("", 11315), Tuple.Create("Attribute_", 11315), true)
            
            #line 139 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 11325), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 11325), false)
, Tuple.Create(Tuple.Create("", 11337), Tuple.Create("_SelectionValuePart", 11337), true)
);

            WriteLiteral(" data-bind=\"localizedvalue: Attributes.");

            
            #line 139 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(".SelectionValuePart, attribute: \'");

            
            #line 139 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteLiteral("></span>\r\n");

            
            #line 140 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                }
                else
                {

            
            #line default
            #line hidden

            WriteLiteral("                    <input");

            WriteAttribute("id", Tuple.Create(" id=\"", 11551), Tuple.Create("\"", 11588)
, Tuple.Create(Tuple.Create("", 11556), Tuple.Create("Attribute_", 11556), true)
            
            #line 142 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 11566), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 11566), false)
, Tuple.Create(Tuple.Create("", 11578), Tuple.Create("_FloatPart", 11578), true)
);

            WriteLiteral(" class=\"PZ-Details-Input\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 142 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"float: Attributes.");

            
            #line 142 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(".FloatPart, spinner: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? fal" +
"se : \'float\'), saveattribute: Attributes.");

            
            #line 142 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(".FloatPart, saveattributeOptions: { \'AttributePart\' : \'FloatPart\' }, isreadonly: " +
"ReadOnlyContext, disable: ReadOnlyContext, groupname: \'");

            
            #line 142 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                             Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteLiteral(" />\r\n");

            WriteLiteral("                    <select");

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-Selection\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 12066), Tuple.Create("\"", 12112)
, Tuple.Create(Tuple.Create("", 12071), Tuple.Create("Attribute_", 12071), true)
            
            #line 143 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 12081), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 12081), false)
, Tuple.Create(Tuple.Create("", 12093), Tuple.Create("_SelectionValuePart", 12093), true)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 143 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"{\r\n                    \'options\' : SelectionValues.");

            
            #line 144 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(@",
                    'optionsText' : function(v) {
                        return v.DisplayName;
                    },
                    'optionsValue' : function(v) {
                        return v.Name;
                    },
                    'value' : Attributes.");

            
            #line 150 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(@".SelectionValuePart,
                    'optionsCaption' : '");

            
            #line 151 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                   Write("ChooseSelectionValue".Localize());

            
            #line default
            #line hidden
            WriteLiteral("\',\r\n                    \'disable\': ReadOnlyContext,\r\n                    \'saveat" +
"tribute\': Attributes.");

            
            #line 153 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(".SelectionValuePart,\r\n                    \'saveattributeOptions\': { \'AttributePart" +
"\' : \'SelectionValuePart\' },\r\n                    \'groupname\': \'");

            
            #line 155 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\r\n                }\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 12920), Tuple.Create("\"", 13007)
            
            #line 156 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                   , Tuple.Create(Tuple.Create("", 12932), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 12932), false)
);

            WriteLiteral("></select>\r\n");

            
            #line 157 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                }
            
            #line default
            #line hidden

            WriteLiteral("            </div>\r\n");

            
            #line 159 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 161 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.ConstNameReturn:

            
            #line default
            #line hidden

            WriteLiteral("            <span");

            WriteAttribute("id", Tuple.Create(" id=\"", 13145), Tuple.Create("\"", 13170)
, Tuple.Create(Tuple.Create("", 13150), Tuple.Create("Attribute_", 13150), true)
            
            #line 163 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 13160), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 13160), false)
);

            WriteLiteral(" data-bind=\"extendedHtml: \'");

            
            #line 163 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                 Write(HttpUtility.JavaScriptStringEncode(Model.GetLocalizedDescription(WebApplication.Current.StorageContext.Storage).Trim()));

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteLiteral(" class=\"PZ-Details-Html\"");

            WriteLiteral("></span>\r\n");

            break;

        case AttributeDataType.Html:
            if (model.IsEditorDisabled)
            {
                WriteLiteral("                <div");

                WriteAttribute("id", Tuple.Create(" id=\"", 13502), Tuple.Create("\"", 13527)
, Tuple.Create(Tuple.Create("", 13507), Tuple.Create("Attribute_", 13507), true)
, Tuple.Create(Tuple.Create("", 13517), Tuple.Create<System.Object, System.Int32>(Model.Key, 13517), false)
);

                WriteLiteral(" data-bind=\"extendedHtml: Attributes.");

                Write(Model.Key);

                WriteLiteral("\"");

                WriteLiteral(" class=\"PZ-Details-Html\"");

                WriteLiteral("></div>\r\n");
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" type=\"hidden\"");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 13693), Tuple.Create("\"", 13719)
            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 13705), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 13705), false)
);

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-MultiLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 13766), Tuple.Create("\"", 13791)
, Tuple.Create(Tuple.Create("", 13771), Tuple.Create("Attribute_", 13771), true)
            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                       , Tuple.Create(Tuple.Create("", 13781), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 13781), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", groupname: \'");

            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                        Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\', autosize: true, htmlEditor: Attributes.");

            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", htmlEditorReadOnly: ReadOnlyContext\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 14035), Tuple.Create("\"", 14122)
            
            #line 166 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                        , Tuple.Create(Tuple.Create("", 14047), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 14047), false)
);

            WriteLiteral(" />\r\n");

            
            #line 167 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 168 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 170 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.LinksValue:

            
            #line default
            #line hidden

            WriteLiteral("            <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 14249), Tuple.Create("\"", 14274)
, Tuple.Create(Tuple.Create("", 14254), Tuple.Create("attribute_", 14254), true)
            
            #line 171 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 14264), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 14264), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 171 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                              Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-pz-link-dialog-title=\"");

            
            #line 171 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                          Write(Model.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage));

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"links: Attributes.");

            
            #line 171 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(".Links, canEditLinks: ");

            
            #line 171 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                Write((!model.IsEditorDisabled).ToString().ToLower());

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></span>\r\n");

            
            #line 172 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                if (model.IsEditorDisabled)
                {
                    break;
                }
            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" type=\"button\"");

            WriteLiteral(" class=\"PZ-Details-GeneralDialogButton PZ-Button\"");

            WriteAttribute("value", Tuple.Create(" value=\"", 14686), Tuple.Create("\"", 14722)
, Tuple.Create(Tuple.Create("", 14694), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.Add
            
            #line default
            #line hidden
, 14694), false)
);

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 14723), Tuple.Create("\"", 14810)
            
            #line 176 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 14735), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 14735), false)
);

            WriteAttribute("pz-link-dialog-attribute-type", Tuple.Create(" pz-link-dialog-attribute-type=\"", 14811), Tuple.Create("\"", 14855)
            
            #line 176 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                           , Tuple.Create(Tuple.Create("", 14843), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 14843), false)
);

            WriteAttribute("pz-link-dialog-title", Tuple.Create(" pz-link-dialog-title=\"", 14856), Tuple.Create("\"", 14956)
            
            #line 176 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                            , Tuple.Create(Tuple.Create("", 14879), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedDisplayName(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 14879), false)
);

            WriteAttribute("pz-link-dialog-information", Tuple.Create(" pz-link-dialog-information=\'", 14957), Tuple.Create("\'", 15035)
, Tuple.Create(Tuple.Create("", 14986), Tuple.Create("{", 14986), true)
, Tuple.Create(Tuple.Create("  ", 14987), Tuple.Create("\"groupKey\":", 14989), true)
, Tuple.Create(Tuple.Create(" ", 15000), Tuple.Create("\"", 15001), true)
            
            #line 176 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                 , Tuple.Create(Tuple.Create("", 15002), Tuple.Create<System.Object, System.Int32>(model.MainModel.Group.Key
            
            #line default
            #line hidden
, 15002), false)
, Tuple.Create(Tuple.Create("", 15032), Tuple.Create("\"", 15032), true)
, Tuple.Create(Tuple.Create(" ", 15033), Tuple.Create("}", 15034), true)
);

            WriteLiteral(" pz-link-dialog />\r\n");

            
            #line 177 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 179 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.Password:
            
            #line default
            #line hidden
            
            #line 180 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.MainModel.ApplicationRole == Role.Viewer)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 15263), Tuple.Create("\"", 15288)
, Tuple.Create(Tuple.Create("", 15268), Tuple.Create("Attribute_", 15268), true)
            
            #line 181 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 15278), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 15278), false)
);

            WriteLiteral(">********</span>\r\n");

            
            #line 182 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else if(UserUtility.IsAdmin(currentUser))
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" type=\"text\"");

            WriteLiteral(" style=\"display: none\"");

            WriteLiteral(" value=\"\"");

            WriteLiteral(" /> ");

            WriteLiteral("<!-- FF Honeypot field for autocompletion -->\r\n");

            
            #line 192 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                 

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" type=\"password\"");

            WriteLiteral(" style=\"display: none\"");

            WriteLiteral(" value=\"\"");

            WriteLiteral(" /> ");

            WriteLiteral("<!-- FF Honeypot field for autocompletion -->\r\n");

            
            #line 193 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                        

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" class=\"PZ-Details-Password-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 15685), Tuple.Create("\"", 15710)
, Tuple.Create(Tuple.Create("", 15690), Tuple.Create("Attribute_", 15690), true)
            
            #line 194 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 15700), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 15700), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 194 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" type=\"hidden\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 194 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 194 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 194 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                     Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteLiteral(" />\r\n");

            WriteLiteral("                <div>");

            
            #line 195 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                Write(Evvitor.Base.Resources.PasswordChangeText);

            
            #line default
            #line hidden
            WriteLiteral("</div>\r\n");

            
            #line 196 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                 

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" class=\"PZ-Details-Password PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 16073), Tuple.Create("\"", 16106)
, Tuple.Create(Tuple.Create("", 16078), Tuple.Create("Attribute_TypePwd_", 16078), true)
            
            #line 197 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 16096), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 16096), false)
);

            WriteLiteral(" type=\"password\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 197 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"isreadonly: ReadOnlyContext\"");

            WriteLiteral(" />\r\n");

            WriteLiteral("                <div>");

            
            #line 198 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                Write(Evvitor.Base.Resources.PasswordRetypeText);

            
            #line default
            #line hidden
            WriteLiteral("</div>\r\n");

            
            #line 199 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                 

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" class=\"PZ-Details-Password PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 16358), Tuple.Create("\"", 16393)
, Tuple.Create(Tuple.Create("", 16363), Tuple.Create("Attribute_RetypePwd_", 16363), true)
            
            #line 200 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 16383), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 16383), false)
);

            WriteLiteral(" type=\"password\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 200 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"isreadonly: ReadOnlyContext\"");

            WriteLiteral(" />\r\n");

            WriteLiteral("                <div");

            WriteLiteral(" class=\"PZ-Details-Password-Error\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 201 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" style=\"display:none\"");

            WriteLiteral(">");

            
            #line 201 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                   Write(Evvitor.Base.Resources.PasswordMustMatchText);

            
            #line default
            #line hidden
            WriteLiteral("</div>\r\n");

            
            #line 202 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            
            #line default
            #line hidden
            
            #line 203 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

  

        case AttributeDataType.Email:
            
            #line default
            #line hidden
            
            #line 206 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <a");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 16822), Tuple.Create("\"", 16847)
, Tuple.Create(Tuple.Create("", 16827), Tuple.Create("Attribute_", 16827), true)
            
            #line 207 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 16837), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 16837), false)
);

            WriteLiteral(" data-bind=\"attr: { href: \'mailto:\'+Attributes.");

            
            #line 207 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("() }, text: Attributes.");

            
            #line 207 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" ></a>\r\n");

            
            #line 208 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 17019), Tuple.Create("\"", 17045)
            
            #line 210 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 17031), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 17031), false)
);

            WriteLiteral(" type=\"email\"");

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 17106), Tuple.Create("\"", 17131)
, Tuple.Create(Tuple.Create("", 17111), Tuple.Create("Attribute_", 17111), true)
            
            #line 210 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                               , Tuple.Create(Tuple.Create("", 17121), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 17121), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 210 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 210 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 210 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 210 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                         Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 17316), Tuple.Create("\"", 17403)
            
            #line 210 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                       , Tuple.Create(Tuple.Create("", 17328), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 17328), false)
);

            WriteLiteral(" />\r\n");

            
            #line 211 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 212 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 214 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.PhoneNumber:
            
            #line default
            #line hidden
            
            #line 215 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <a");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 17592), Tuple.Create("\"", 17617)
, Tuple.Create(Tuple.Create("", 17597), Tuple.Create("Attribute_", 17597), true)
            
            #line 216 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 17607), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 17607), false)
);

            WriteLiteral(" data-bind=\"attr: { href: \'tel:\'+(Attributes.");

            
            #line 216 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("() == null ? \'\' : Attributes.");

            
            #line 216 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("()).split(\' \').join(\'\') }, text: Attributes.");

            
            #line 216 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></a>\r\n");

            
            #line 217 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 17848), Tuple.Create("\"", 17874)
            
            #line 219 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 17860), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 17860), false)
);

            WriteLiteral(" type=\"text\"");

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 17934), Tuple.Create("\"", 17959)
, Tuple.Create(Tuple.Create("", 17939), Tuple.Create("Attribute_", 17939), true)
            
            #line 219 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                               , Tuple.Create(Tuple.Create("", 17949), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 17949), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 219 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 219 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 219 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 219 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                         Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 18144), Tuple.Create("\"", 18231)
            
            #line 219 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                       , Tuple.Create(Tuple.Create("", 18156), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 18156), false)
);

            WriteLiteral(" />\r\n");

            
            #line 220 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 221 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 223 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.FaxNumber:
            
            #line default
            #line hidden
            
            #line 224 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <a");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 18418), Tuple.Create("\"", 18443)
, Tuple.Create(Tuple.Create("", 18423), Tuple.Create("Attribute_", 18423), true)
            
            #line 225 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 18433), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 18433), false)
);

            WriteLiteral(" data-bind=\"attr: { href: \'fax:\'+(Attributes.");

            
            #line 225 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                   Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("() == null ? \'\' : Attributes.");

            Write(Model.Key);

            WriteLiteral("()).split(\' \').join(\'\') }, text: Attributes.");

            
            #line 225 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></a>\r\n");

            
            #line 226 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 18674), Tuple.Create("\"", 18700)
            
            #line 228 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                     , Tuple.Create(Tuple.Create("", 18686), Tuple.Create<System.Object, System.Int32>(maxInputLength
            
            #line default
            #line hidden
, 18686), false)
);

            WriteLiteral(" type=\"text\"");

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 18760), Tuple.Create("\"", 18785)
, Tuple.Create(Tuple.Create("", 18765), Tuple.Create("Attribute_", 18765), true)
            
            #line 228 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                               , Tuple.Create(Tuple.Create("", 18775), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 18775), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 228 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 228 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 228 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 228 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                         Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 18970), Tuple.Create("\"", 19057)
            
            #line 228 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                                                                       , Tuple.Create(Tuple.Create("", 18982), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 18982), false)
);

            WriteLiteral(" />\r\n");

            
            #line 229 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 230 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

            
            #line default
            #line hidden

        case AttributeDataType.SkypeName:
            if (model.IsEditorDisabled)
            {
                WriteLiteral("                <a");

                WriteLiteral(" class=\"PZ-Details-Value\"");

                WriteAttribute("id", Tuple.Create(" id=\"", 19244), Tuple.Create("\"", 19269)
, Tuple.Create(Tuple.Create("", 19249), Tuple.Create("Attribute_", 19249), true)
, Tuple.Create(Tuple.Create("", 19259), Tuple.Create<System.Object, System.Int32>(Model.Key, 19259), false)
);

                WriteLiteral(" data-bind=\"attr: { href: \'skype:\'+Attributes.");

                Write(Model.Key);

                WriteLiteral("() }, text: Attributes.");

                Write(Model.Key);

                WriteLiteral("\"");

                WriteLiteral("></a>\r\n");
            }
            else
            {
                WriteLiteral("                <input");

                WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 19439), Tuple.Create("\"", 19465)
, Tuple.Create(Tuple.Create("", 19451), Tuple.Create<System.Object, System.Int32>(maxInputLength, 19451), false)
);

                WriteLiteral(" type=\"text\"");

                WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

                WriteAttribute("id", Tuple.Create(" id=\"", 19525), Tuple.Create("\"", 19550)
, Tuple.Create(Tuple.Create("", 19530), Tuple.Create("Attribute_", 19530), true)
, Tuple.Create(Tuple.Create("", 19540), Tuple.Create<System.Object, System.Int32>(Model.Key, 19540), false)
);

                WriteLiteral(" data-pz-attribute=\"");

                Write(Model.Key);

                WriteLiteral("\"");

                WriteLiteral(" data-bind=\"value: Attributes.");

                Write(Model.Key);

                WriteLiteral(", saveattribute: Attributes.");

                Write(Model.Key);

                WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

                Write(model.MainModel.Group.Key);

                WriteLiteral("\'\"");

                WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 19735), Tuple.Create("\"", 19822)
, Tuple.Create(Tuple.Create("", 19747), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage), 19747), false)
);

                WriteLiteral(" />\r\n");
            }
            break;

        case AttributeDataType.SipAddress:
            if (model.IsEditorDisabled)
            {
                WriteLiteral("                <a");

                WriteLiteral(" class=\"PZ-Details-Value\"");

                WriteAttribute("id", Tuple.Create(" id=\"", 20010), Tuple.Create("\"", 20035)
, Tuple.Create(Tuple.Create("", 20015), Tuple.Create("Attribute_", 20015), true)
, Tuple.Create(Tuple.Create("", 20025), Tuple.Create<System.Object, System.Int32>(Model.Key, 20025), false)
);

                WriteLiteral(" data-bind=\"attr: { href: \'sip:\'+Attributes.");

                Write(Model.Key);

                WriteLiteral("() }, text: Attributes.");

                Write(Model.Key);

                WriteLiteral("\"");

                WriteLiteral("></a>\r\n");
            }
            else
            {
                WriteLiteral("                <input");

                WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 20203), Tuple.Create("\"", 20229)
, Tuple.Create(Tuple.Create("", 20215), Tuple.Create<System.Object, System.Int32>(maxInputLength, 20215), false)
);

                WriteLiteral(" type=\"text\"");

                WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

                WriteAttribute("id", Tuple.Create(" id=\"", 20289), Tuple.Create("\"", 20314)
, Tuple.Create(Tuple.Create("", 20294), Tuple.Create("Attribute_", 20294), true)
, Tuple.Create(Tuple.Create("", 20304), Tuple.Create<System.Object, System.Int32>(Model.Key, 20304), false)
);

                WriteLiteral(" data-pz-attribute=\"");

                Write(Model.Key);

                WriteLiteral("\"");

                WriteLiteral(" data-bind=\"value: Attributes.");

                Write(Model.Key);

                WriteLiteral(", saveattribute: Attributes.");

                Write(Model.Key);

                WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

                Write(model.MainModel.Group.Key);

                WriteLiteral("\'\"");

                WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 20499), Tuple.Create("\"", 20586)
, Tuple.Create(Tuple.Create("", 20511), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage), 20511), false)
);

                WriteLiteral(" />\r\n");
            }
            break;

        case AttributeDataType.Color:
            
            #line 233 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 20772), Tuple.Create("\"", 20797)
, Tuple.Create(Tuple.Create("", 20777), Tuple.Create("Attribute_", 20777), true)
            
            #line 234 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 20787), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 20787), false)
);

            WriteLiteral(" data-bind=\"attr: { style: \'background-color:\'+Attributes.");

            
            #line 234 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("() }, text: Attributes.");

            
            #line 234 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral("></span>\r\n");

            
            #line 235 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <div>\r\n                    <input");

            WriteLiteral(" type=\"text\"");

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 21068), Tuple.Create("\"", 21093)
, Tuple.Create(Tuple.Create("", 21073), Tuple.Create("Attribute_", 21073), true)
            
            #line 237 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 21083), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 21083), false)
);

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 237 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"colorvalue: Attributes.");

            
            #line 237 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 237 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 237 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                      Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 21283), Tuple.Create("\"", 21370)
            
            #line 237 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                                        , Tuple.Create(Tuple.Create("", 21295), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 21295), false)
);

            WriteLiteral(" />\r\n                    <span");

            WriteLiteral(" class=\"input-group-addon PZ-Details-DialogButton\"");

            WriteLiteral("><i");

            WriteLiteral(" style=\"margin-top: 2px;\"");

            WriteLiteral("></i></span>\r\n                </div>\r\n");

            
            #line 240 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 241 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 243 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.MaskedText:
            
            #line default
            #line hidden
            
            #line 244 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {

            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 21702), Tuple.Create("\"", 21727)
, Tuple.Create(Tuple.Create("", 21707), Tuple.Create("Attribute_", 21707), true)
            
            #line 245 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 21717), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 21717), false)
);

            WriteLiteral(">********</span>\r\n");

            
            #line 246 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
            else
            {

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" type=\"text\"");

            WriteLiteral(" style=\"display: none\"");

            WriteLiteral(" value=\"\"");

            WriteLiteral(" /> ");

            WriteLiteral("<!-- FF Honeypot field for autocompletion -->\r\n");

            
            #line 256 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                 

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" type=\"password\"");

            WriteLiteral(" style=\"display: none\"");

            WriteLiteral(" value=\"\"");

            WriteLiteral(" /> ");

            WriteLiteral("<!-- FF Honeypot field for autocompletion -->\r\n");

            
            #line 257 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                        

            
            #line default
            #line hidden

            WriteLiteral("                <input");

            WriteLiteral(" class=\"PZ-Details-Input PZ-Details-SingleLine\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 22099), Tuple.Create("\"", 22124)
, Tuple.Create(Tuple.Create("", 22104), Tuple.Create("Attribute_", 22104), true)
            
            #line 258 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 22114), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 22114), false)
);

            WriteLiteral(" type=\"password\"");

            WriteLiteral(" data-pz-attribute=\"");

            
            #line 258 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral("\"");

            WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 258 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", saveattribute: Attributes.");

            
            #line 258 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
            WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 258 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                     Write(model.MainModel.Group.Key);

            
            #line default
            #line hidden
            WriteLiteral("\'\"");

            WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 22325), Tuple.Create("\"", 22412)
            
            #line 258 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                                                                                                                                                                                                                                                             , Tuple.Create(Tuple.Create("", 22337), Tuple.Create<System.Object, System.Int32>(Model.GetLocalizedAccessKey(WebApplication.Current.StorageContext.Storage)
            
            #line default
            #line hidden
, 22337), false)
);

            WriteLiteral(" />\r\n");

            
            #line 259 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            }
        
            
            #line default
            #line hidden
            
            #line 260 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden
            
            #line 262 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         case AttributeDataType.EffectiveRights:
            
            #line default
            #line hidden
            
            #line 263 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             if (model.IsEditorDisabled)
            {
            
            #line default
            #line hidden

            WriteLiteral("                <span");

            WriteLiteral(" class=\"PZ-Details-Value\"");

            WriteAttribute("id", Tuple.Create(" id=\"", 22604), Tuple.Create("\"", 22629)
, Tuple.Create(Tuple.Create("", 22609), Tuple.Create("Attribute_", 22609), true)
            
            #line 264 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
, Tuple.Create(Tuple.Create("", 22619), Tuple.Create<System.Object, System.Int32>(Model.Key
            
            #line default
            #line hidden
, 22619), false)
);

            WriteLiteral(">********</span>\r\n");

            
            #line 265 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
                break;
            }

            
            #line default
            #line hidden

            WriteLiteral("                <div");

            WriteLiteral(" class=\"alert alert-warning alert-group\"");

            WriteLiteral(">\r\n                    <div");

            WriteLiteral(" class=\"form-inline\"");

            WriteLiteral(">\r\n                        <select");

            WriteLiteral(" ng-options=\"o.name as o.name for o in operators\"");

            WriteLiteral(" ng-model=\"group.operator\"");

            WriteLiteral(" class=\"form-control input-sm\"");

            WriteLiteral("></select>\r\n                        <button");

            WriteLiteral(" style=\"margin-left: 5px\"");

            WriteLiteral(" ng-click=\"addCondition()\"");

            WriteLiteral(" class=\"btn btn-sm btn-success\"");

            WriteLiteral("><span");

            WriteLiteral(" class=\"glyphicon glyphicon-plus-sign\"");

            WriteLiteral("></span> Add Condition</button>\r\n                        <button");

            WriteLiteral(" style=\"margin-left: 5px\"");

            WriteLiteral(" ng-click=\"addGroup()\"");

            WriteLiteral(" class=\"btn btn-sm btn-success\"");

            WriteLiteral("><span");

            WriteLiteral(" class=\"glyphicon glyphicon-plus-sign\"");

            WriteLiteral("></span> Add Group</button>\r\n                        <button");

            WriteLiteral(" style=\"margin-left: 5px\"");

            WriteLiteral(" ng-click=\"removeGroup()\"");

            WriteLiteral(" class=\"btn btn-sm btn-danger\"");

            WriteLiteral("><span");

            WriteLiteral(" class=\"glyphicon glyphicon-minus-sign\"");

            WriteLiteral("></span> Remove Group</button>\r\n                    </div>\r\n                    " +
"<div");

            WriteLiteral(" class=\"group-conditions\"");

            WriteLiteral(">\r\n                        <div");

            WriteLiteral(" ng-repeat=\"rule in group.rules | orderBy:\'index\'\"");

            WriteLiteral(" class=\"condition\"");

            WriteLiteral(">\r\n                            <div");

            WriteLiteral(" ng-switch=\"rule.hasOwnProperty(\'group\')\"");

            WriteLiteral(">\r\n                                <div");

            WriteLiteral(" ng-switch-when=\"true\"");

            WriteLiteral(">\r\n                                    <query-builder");

            WriteLiteral(" group=\"rule.group\"");

            WriteLiteral("></query-builder>\r\n                                </div>\r\n                " +
"                <div");

            WriteLiteral(" ng-switch-default=\"ng-switch-default\"");

            WriteLiteral(">\r\n                                    <div");

            WriteLiteral(" class=\"form-inline\"");

            WriteLiteral(">\r\n                                        <select");

            WriteLiteral(" ng-options=\"t.name as t.name for t in fields\"");

            WriteLiteral(" ng-model=\"rule.field\"");

            WriteLiteral(" class=\"form-control input-sm\"");

            WriteLiteral("></select>\r\n                                        <select");

            WriteLiteral(" style=\"margin-left: 5px\"");

            WriteLiteral(" ng-options=\"c.name as c.name for c in conditions\"");

            WriteLiteral(" ng-model=\"rule.condition\"");

            WriteLiteral(" class=\"form-control input-sm\"");

            WriteLiteral("></select>\r\n                                        <input");

            WriteLiteral(" style=\"margin-left: 5px\"");

            WriteLiteral(" type=\"text\"");

            WriteLiteral(" ng-model=\"rule.data\"");

            WriteLiteral(" class=\"form-control input-sm\"");

            WriteLiteral(" />\r\n                                        <button");

            WriteLiteral(" style=\"margin-left: 5px\"");

            WriteLiteral(" ng-click=\"removeCondition($index)\"");

            WriteLiteral(" class=\"btn btn-sm btn-danger\"");

            WriteLiteral("><span");

            WriteLiteral(" class=\"glyphicon glyphicon-minus-sign\"");

            WriteLiteral("></span></button>\r\n                                    </div>\r\n             " +
"                   </div>\r\n                            </div>\r\n                        <" +
"/div>\r\n                    </div>\r\n                </div>\r\n");

            
            #line 312 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
            break;

        
            
            #line default
            #line hidden

        case AttributeDataType.CustomData:
            break;

            
            #line 314 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
         default:
            
            #line default
            #line hidden
            WriteLiteral("            <div>Application Attributes are not supported in detail content. Pleas" +
"e remove this from detailt content configuration.</div>\r\n");

            
            #line 315 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
      break;

            
            #line 318 "..\..\Areas\BasePlugin\Views\Details\ApplicationAttribute.cshtml"
             
    }

            
            #line default
            #line hidden
            WriteLiteral("</div>");

        }
    }
}
#pragma warning restore 1591
