#pragma warning disable 1591

namespace ASP
{
    using Evvitor;
    
    #line 1 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
    using System;
    
    #line default
    #line hidden
    
    #line 2 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    
    #line default
    #line hidden
    
    #line 3 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
    using System.Web.Helpers;
    
    #line default
    #line hidden
    
    #line 1 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
    using System.Web.Mvc;
    
    #line default
    #line hidden
    
    #line 4 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
    
    #line default
    #line hidden
    using System.Web.WebPages;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    [System.Web.WebPages.PageVirtualPathAttribute("~/Areas/BasePlugin/Views/Details/Attribute.cshtml")]
    public partial class _Areas_BasePlugin_Views_Details_Attribute_cshtml : System.Web.Mvc.WebViewPage<Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute>
    {
        public override void Execute()
        {
WriteLiteral("\r\n");

            
            #line 8 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  

            
            #line default
            #line hidden
            
            #line 10 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute attribute = Model;
    PropertyGridGroupModel.PropertyGridItemModel propertyGridItemModel = PropertyGridGroupModel.FromViewDictionary(ViewData);
    Evvitor.Base.Framework.Method.IMethod method = Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Method;
    Evvitor.Base.Framework.Method.IAttributeType attributeType;

    ContextToken context = propertyGridItemModel.MainModel.Token;
    method.AttributeTypes.TryGetValue(Model.Key, out attributeType);
    var releaseCycleElementType = context.Context.Behaviours.ReleaseBehaviour != null ? context.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(propertyGridItemModel.MainModel.EntityType.Name) : null;
    var releaseState = releaseCycleElementType != null ? releaseCycleElementType.StateAttribute : "AT_STATE_1";
    bool isReleaseBehaviourAndReleaseAttribute = attributeType != null && context.Context.Behaviours.ReleaseBehaviour != null &&
        (attributeType.Name != releaseState || !context.Facet.UserCanEdit);
    int maximumTextLength = attributeType != null ? attributeType.MaximumTextLength > 0 ? attributeType.MaximumTextLength : 524288 : 524288;

    if (attributeType != null && attributeType.DataType == Evvitor.Base.Framework.Method.AttributeDataType.LinksValue && maximumTextLength == 81) {
        maximumTextLength = int.MaxValue;
    }

    var attributeTypeRef = propertyGridItemModel.MainModel.TryGetAttributeTypeRef(attributeType);
    bool hasDefaultValue = propertyGridItemModel.MainModel.HasDefaultValue(attributeTypeRef);
    bool isDefaultValueNullable = propertyGridItemModel.MainModel.IsNullable(attributeTypeRef);

    string classFullWidth = Model.Format == Evvitor.Base.Framework.Configuration.DisplayFormat.FullWidth ? "ELROTIX-Details-Full-Width" : string.Empty;
    string caption;
    var toolTipText = Evvitor.Base.Framework.FrameworkServices.Utilities.UserUtility.IsAdmin(context.User) && Evvitor.FrameworkServicesLocalizationUtility.TryGetApiName(attribute, context.Context.Storage, out caption)
            ? Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedToolTip(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage) + " [api-name: " + caption + "]"
            : Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedToolTip(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage);
    var hintImageTag = string.IsNullOrWhiteSpace(toolTipText) ? string.Empty : @"<i class=""glyphicon glyphicon-info-sign"" title=""" + System.Web.HttpUtility.HtmlAttributeEncode(toolTipText) + @"""></i>";

    string classesAttributeContainer = attributeType != null && (attributeType.DataType == Evvitor.Base.Framework.Method.AttributeDataType.MultiLineText || 
        attributeType.DataType == Evvitor.Base.Framework.Method.AttributeDataType.LongText || 
        (attributeType.DataType == Evvitor.Base.Framework.Method.AttributeDataType.CombinedValue && !propertyGridItemModel.IsEditorDisabled && attributeTypeRef != null && !((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))) ? "ELROTIX-Details-Label-BlockDisplay" : string.Empty;
    string dataBinding = propertyGridItemModel.IsEditorDisabled ? "editordisabledandnotempty" : "iseditorornotempty";

    Evvitor.Base.Framework.Configuration.DisplayFormat format = Model.Format;

            
            #line default
            #line hidden
WriteLiteral("\r\n\r\n");

            
            #line 46 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
    if (attributeType != null && attributeTypeRef != null) {
        
        #line default
        #line hidden
WriteLiteral("<div");

WriteAttribute("class", Tuple.Create(" class=\"", 2964), Tuple.Create("\"", 3012)
, Tuple.Create(Tuple.Create("", 2972), Tuple.Create("ELROTIX-Details-AttributeContainer", 2972), true)
, Tuple.Create(Tuple.Create(" ", 3001), Tuple.Create<System.Object, System.Int32>(classFullWidth
, 3002), false)
);

WriteLiteral(" data-pz-isalwaysvisible=\"");

            
            #line 47 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                  Write(Model.IsAlwaysVisible.ToString().ToLower());

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"");

            
            #line 47 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                Write(dataBinding);

            
            #line default
            #line hidden
WriteLiteral(": Attributes.");

            
            #line 47 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", attributeKind: AttributeKinds.");

            
            #line 47 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", allowedAttribute: AllowedAttributes.");

            
            #line 47 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(">\r\n");

            
            #line 48 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
        
            
            #line default
            #line hidden
            
            #line 48 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
         if (format != Evvitor.Base.Framework.Configuration.DisplayFormat.FullWidth)
        {
            
            #line default
            #line hidden
            
            #line 50 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
             if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
            {
            
            #line default
            #line hidden
WriteLiteral("            <label");

WriteAttribute("class", Tuple.Create(" class=\"", 3402), Tuple.Create("\"", 3441)
, Tuple.Create(Tuple.Create("", 3410), Tuple.Create("ELROTIX-Details-Label", 3410), true)
, Tuple.Create(Tuple.Create(" ", 3426), Tuple.Create<System.Object, System.Int32>(classesAttributeContainer
, 3427), false)
);

WriteAttribute("for", Tuple.Create(" for=\"", 3442), Tuple.Create("\"", 3468)
, Tuple.Create(Tuple.Create("", 3448), Tuple.Create("Attribute_", 3448), true)
            
            #line 52 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
, Tuple.Create(Tuple.Create("", 3458), Tuple.Create<System.Object, System.Int32>(Model.Key
, 3458), false)
);

WriteLiteral(" data-bind=\"isEmpty: Attributes.");

            
            #line 52 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(">");

            
            #line 52 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                            Write(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage));

            
            #line default
            #line hidden
            
            #line 52 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                   Write(Html.Raw(hintImageTag));

            
            #line default
            #line hidden
WriteLiteral("</label>\r\n");

            
            #line 53 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            }
            else
            {
            
            #line default
            #line hidden
WriteLiteral("            <label");

WriteAttribute("class", Tuple.Create(" class=\"", 3676), Tuple.Create("\"", 3715)
, Tuple.Create(Tuple.Create("", 3684), Tuple.Create("ELROTIX-Details-Label", 3684), true)
, Tuple.Create(Tuple.Create(" ", 3700), Tuple.Create<System.Object, System.Int32>(classesAttributeContainer
, 3701), false)
);

WriteAttribute("for", Tuple.Create(" for=\"", 3716), Tuple.Create("\"", 3742)
, Tuple.Create(Tuple.Create("", 3722), Tuple.Create("Attribute_", 3722), true)
            
            #line 54 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
, Tuple.Create(Tuple.Create("", 3732), Tuple.Create<System.Object, System.Int32>(Model.Key
, 3732), false)
);

WriteLiteral(">");

            
            #line 54 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                    Write(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage));

            
            #line default
            #line hidden
            
            #line 54 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                           Write(Html.Raw(hintImageTag));

            
            #line default
            #line hidden
WriteLiteral("</label>\r\n");

            
            #line 55 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            }
            
            #line default
            #line hidden
            
            #line 56 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
        }

        
            
            #line default
            #line hidden
WriteLiteral("\r\n");

            
            #line 58 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
         if (((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.MandatoryError))
        {
            
            #line default
            #line hidden
            
            #line 60 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
      Write(Html.Raw("<div class=\"pz-detail-note\">"));

            
            #line default
            #line hidden
WriteLiteral("        <i");

WriteLiteral(" class=\"glyphicon glyphicon-remove error\"");

WriteLiteral("></i>\r\n");

            
            #line 61 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
        }
        else if (((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.MandatoryWarning))
        {
            
            #line default
            #line hidden
            
            #line 63 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
      Write(Html.Raw("<div class=\"pz-detail-note\">"));

            
            #line default
            #line hidden
WriteLiteral("        <i");

WriteLiteral(" class=\"glyphicon glyphicon-exclamation-sign warning\"");

WriteLiteral("></i>\r\n");

            
            #line 64 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
        }
        
            
            #line default
            #line hidden
WriteLiteral("\r\n");

            
            #line 68 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
         switch (attributeType.DataType)
        {
            
            #line default
            #line hidden
            
            #line 70 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
             case Evvitor.Base.Framework.Method.AttributeDataType.SingleLineText:
                if ((int)attributeTypeRef.Kind == (int)Evvitor.Base.Framework.Method.KindType.SecretAttributeInHistory)
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 4486), Tuple.Create("\"", 4512)
            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 4498), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 4498), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 4560), Tuple.Create("\"", 4585)
, Tuple.Create(Tuple.Create("", 4565), Tuple.Create("Attribute_", 4565), true)
            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                       , Tuple.Create(Tuple.Create("", 4575), Tuple.Create<System.Object, System.Int32>(Model.Key
, 4575), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" type=\"text\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                  Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\', textUpdate: Attributes.");

            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 4817), Tuple.Create("\"", 4904)
            
            #line 72 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
, Tuple.Create(Tuple.Create("", 4829), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 4829), false)
);

WriteLiteral(" />\r\n");

            
            #line 73 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 5087), Tuple.Create("\"", 5112)
, Tuple.Create(Tuple.Create("", 5092), Tuple.Create("Attribute_", 5092), true)
            
            #line 75 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 5102), Tuple.Create<System.Object, System.Int32>(Model.Key
, 5102), false)
);

WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 75 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", linkify: Attributes.");

            
            #line 75 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></span>\r\n");

            
            #line 76 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 5265), Tuple.Create("\"", 5291)
            
            #line 78 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 5277), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 5277), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 5339), Tuple.Create("\"", 5364)
, Tuple.Create(Tuple.Create("", 5344), Tuple.Create("Attribute_", 5344), true)
            
            #line 78 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                       , Tuple.Create(Tuple.Create("", 5354), Tuple.Create<System.Object, System.Int32>(Model.Key
, 5354), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 78 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" type=\"text\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 78 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 78 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 78 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                  Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 5561), Tuple.Create("\"", 5648)
            
            #line 78 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  , Tuple.Create(Tuple.Create("", 5573), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 5573), false)
);

WriteLiteral(" ></input>\r\n");

            
            #line 79 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 80 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 84 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
             case Evvitor.Base.Framework.Method.AttributeDataType.Boolean:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 5917), Tuple.Create("\"", 5942)
, Tuple.Create(Tuple.Create("", 5922), Tuple.Create("Attribute_", 5922), true)
            
            #line 86 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 5932), Tuple.Create<System.Object, System.Int32>(Model.Key
, 5932), false)
);

WriteLiteral(" disabled=\"\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 86 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" type=\"checkbox\"");

WriteLiteral(" data-bind=\"checked: Attributes.");

            
            #line 86 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", groupname: \'");

            
            #line 86 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                          Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 6090), Tuple.Create("\"", 6177)
            
            #line 86 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                     , Tuple.Create(Tuple.Create("", 6102), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 6102), false)
);

WriteLiteral(" />\r\n");

            
            #line 87 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 6253), Tuple.Create("\"", 6279)
            
            #line 89 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 6265), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 6265), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 6327), Tuple.Create("\"", 6352)
, Tuple.Create(Tuple.Create("", 6332), Tuple.Create("Attribute_", 6332), true)
            
            #line 89 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                       , Tuple.Create(Tuple.Create("", 6342), Tuple.Create<System.Object, System.Int32>(Model.Key
, 6342), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 89 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" type=\"checkbox\"");

WriteLiteral(" data-bind=\"checked: Attributes.");

            
            #line 89 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 89 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 89 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                  Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 6555), Tuple.Create("\"", 6642)
            
            #line 89 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
 , Tuple.Create(Tuple.Create("", 6567), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 6567), false)
);

WriteLiteral(" />\r\n");

            
            #line 90 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 91 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 94 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Integer:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 6881), Tuple.Create("\"", 6906)
, Tuple.Create(Tuple.Create("", 6886), Tuple.Create("Attribute_", 6886), true)
            
            #line 96 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 6896), Tuple.Create<System.Object, System.Int32>(Model.Key
, 6896), false)
);

WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 96 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></span>\r\n");

            
            #line 97 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 7027), Tuple.Create("\"", 7053)
            
            #line 99 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 7039), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 7039), false)
);

WriteAttribute("id", Tuple.Create(" id=\"", 7054), Tuple.Create("\"", 7079)
, Tuple.Create(Tuple.Create("", 7059), Tuple.Create("Attribute_", 7059), true)
            
            #line 99 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                    , Tuple.Create(Tuple.Create("", 7069), Tuple.Create<System.Object, System.Int32>(Model.Key
, 7069), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-Integer\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 99 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                             Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 99 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", spinner: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? false : true), saveattribute: Attributes.");

            
            #line 99 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 99 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                        Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 7388), Tuple.Create("\"", 7475)
            
            #line 99 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
   , Tuple.Create(Tuple.Create("", 7400), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 7400), false)
);

WriteLiteral(" />\r\n");

            
            #line 100 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 101 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 104 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
             case Evvitor.Base.Framework.Method.AttributeDataType.Float:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 7712), Tuple.Create("\"", 7737)
, Tuple.Create(Tuple.Create("", 7717), Tuple.Create("Attribute_", 7717), true)
            
            #line 106 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 7727), Tuple.Create<System.Object, System.Int32>(Model.Key
, 7727), false)
);

WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 106 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", precision: \'");

            
            #line 106 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                 Write(attributeType.Precision);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteLiteral("></span>\r\n");

            
            #line 107 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 7897), Tuple.Create("\"", 7923)
            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 7909), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 7909), false)
);

WriteAttribute("id", Tuple.Create(" id=\"", 7924), Tuple.Create("\"", 7949)
, Tuple.Create(Tuple.Create("", 7929), Tuple.Create("Attribute_", 7929), true)
            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                    , Tuple.Create(Tuple.Create("", 7939), Tuple.Create<System.Object, System.Int32>(Model.Key
, 7939), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-Float\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                             Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"float: Attributes.");

            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", spinner: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? false : \'float\'), saveattribute: Attributes.");

            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                      Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\', precision: \'");

            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                                Write(attributeType.Precision);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 8298), Tuple.Create("\"", 8385)
            
            #line 109 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                        , Tuple.Create(Tuple.Create("", 8310), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 8310), false)
);

WriteLiteral(" />\r\n");

            
            #line 110 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 111 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 114 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Date:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 8621), Tuple.Create("\"", 8646)
, Tuple.Create(Tuple.Create("", 8626), Tuple.Create("Attribute_", 8626), true)
            
            #line 116 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 8636), Tuple.Create<System.Object, System.Int32>(Model.Key
, 8636), false)
);

WriteLiteral(" data-bind=\"date: Attributes.");

            
            #line 116 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", format: \'d\'\"");

WriteLiteral("></span>\r\n");

            
            #line 117 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 8780), Tuple.Create("\"", 8806)
            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 8792), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 8792), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 8854), Tuple.Create("\"", 8899)
, Tuple.Create(Tuple.Create("", 8859), Tuple.Create("Attribute_", 8859), true)
            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                       , Tuple.Create(Tuple.Create("", 8869), Tuple.Create<System.Object, System.Int32>(Model.Key
, 8869), false)
, Tuple.Create(Tuple.Create("", 8881), Tuple.Create("_", 8881), true)
            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                 , Tuple.Create(Tuple.Create("", 8882), Tuple.Create<System.Object, System.Int32>(Guid.NewGuid()
, 8882), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                             Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"date: Attributes.");

            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", format: \'d\', datepicker: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? false : true), saveattribute: Attributes.");

            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                           Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 9179), Tuple.Create("\"", 9266)
            
            #line 119 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                , Tuple.Create(Tuple.Create("", 9191), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 9191), false)
);

WriteLiteral(" />\r\n");

            
            #line 120 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 121 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 124 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Time:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 9502), Tuple.Create("\"", 9527)
, Tuple.Create(Tuple.Create("", 9507), Tuple.Create("Attribute_", 9507), true)
            
            #line 126 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 9517), Tuple.Create<System.Object, System.Int32>(Model.Key
, 9517), false)
);

WriteLiteral(" data-bind=\"time: Attributes.");

            
            #line 126 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", format: \'T\'\"");

WriteLiteral("></span>\r\n");

            
            #line 127 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 9661), Tuple.Create("\"", 9687)
            
            #line 129 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 9673), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 9673), false)
);

WriteAttribute("id", Tuple.Create(" id=\"", 9688), Tuple.Create("\"", 9713)
, Tuple.Create(Tuple.Create("", 9693), Tuple.Create("Attribute_", 9693), true)
            
            #line 129 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                    , Tuple.Create(Tuple.Create("", 9703), Tuple.Create<System.Object, System.Int32>(Model.Key
, 9703), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-Time\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 129 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"time: Attributes.");

            
            #line 129 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", format: \'T\', spinner: \'time\', saveattribute: Attributes.");

            
            #line 129 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 129 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 9968), Tuple.Create("\"", 10055)
            
            #line 129 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
 , Tuple.Create(Tuple.Create("", 9980), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 9980), false)
);

WriteLiteral(" />\r\n");

            
            #line 130 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 131 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 134 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Timespan:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 10295), Tuple.Create("\"", 10320)
, Tuple.Create(Tuple.Create("", 10300), Tuple.Create("Attribute_", 10300), true)
            
            #line 136 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 10310), Tuple.Create<System.Object, System.Int32>(Model.Key
, 10310), false)
);

WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 136 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></span>\r\n");

            
            #line 137 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 10441), Tuple.Create("\"", 10467)
            
            #line 139 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 10453), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 10453), false)
);

WriteAttribute("id", Tuple.Create(" id=\"", 10468), Tuple.Create("\"", 10493)
, Tuple.Create(Tuple.Create("", 10473), Tuple.Create("Attribute_", 10473), true)
            
            #line 139 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                    , Tuple.Create(Tuple.Create("", 10483), Tuple.Create<System.Object, System.Int32>(Model.Key
, 10483), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-Timespan\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 139 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"timespan: Attributes.");

            
            #line 139 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", spinner: \'timespanspinner\', saveattribute: Attributes.");

            
            #line 139 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 139 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                             Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 10754), Tuple.Create("\"", 10841)
            
            #line 139 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 10766), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 10766), false)
);

WriteLiteral(" />\r\n");

            
            #line 140 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 141 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 144 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Timestamp:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 11082), Tuple.Create("\"", 11107)
, Tuple.Create(Tuple.Create("", 11087), Tuple.Create("Attribute_", 11087), true)
            
            #line 146 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 11097), Tuple.Create<System.Object, System.Int32>(Model.Key
, 11097), false)
);

WriteLiteral(" data-bind=\"datetime: Attributes.");

            
            #line 146 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", format: \'Q\'\"");

WriteLiteral("></span>\r\n");

            
            #line 147 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 11245), Tuple.Create("\"", 11271)
            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 11257), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 11257), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 11319), Tuple.Create("\"", 11364)
, Tuple.Create(Tuple.Create("", 11324), Tuple.Create("Attribute_", 11324), true)
            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                       , Tuple.Create(Tuple.Create("", 11334), Tuple.Create<System.Object, System.Int32>(Model.Key
, 11334), false)
, Tuple.Create(Tuple.Create("", 11346), Tuple.Create("_", 11346), true)
            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                 , Tuple.Create(Tuple.Create("", 11347), Tuple.Create<System.Object, System.Int32>(Guid.NewGuid()
, 11347), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                             Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"datetime: Attributes.");

            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", format: \'Q\', datepicker: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? false : true), saveattribute: Attributes.");

            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                           Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 11648), Tuple.Create("\"", 11735)
            
            #line 149 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                , Tuple.Create(Tuple.Create("", 11660), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 11660), false)
);

WriteLiteral(" />\r\n");

            
            #line 150 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 151 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 154 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.MultiLineText:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value ELROTIX-Details-MultiLineValue\"");

WriteAttribute("id", Tuple.Create(" id=\"", 12006), Tuple.Create("\"", 12031)
, Tuple.Create(Tuple.Create("", 12011), Tuple.Create("Attribute_", 12011), true)
            
            #line 156 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 12021), Tuple.Create<System.Object, System.Int32>(Model.Key
, 12021), false)
);

WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 156 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></span>\r\n");

            
            #line 157 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <textarea");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 12155), Tuple.Create("\"", 12181)
            
            #line 159 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                               , Tuple.Create(Tuple.Create("", 12167), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 12167), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-MultiLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 12228), Tuple.Create("\"", 12253)
, Tuple.Create(Tuple.Create("", 12233), Tuple.Create("Attribute_", 12233), true)
            
            #line 159 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                          , Tuple.Create(Tuple.Create("", 12243), Tuple.Create<System.Object, System.Int32>(Model.Key
, 12243), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 159 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 159 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 159 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 159 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                     Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\', autosize: true\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 12454), Tuple.Create("\"", 12541)
            
            #line 159 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                , Tuple.Create(Tuple.Create("", 12466), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 12466), false)
);

WriteLiteral("></textarea>\r\n");

            
            #line 160 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 161 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 164 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.SelectionValue:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 12796), Tuple.Create("\"", 12821)
, Tuple.Create(Tuple.Create("", 12801), Tuple.Create("Attribute_", 12801), true)
            
            #line 166 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 12811), Tuple.Create<System.Object, System.Int32>(Model.Key
, 12811), false)
);

WriteLiteral(" data-bind=\"localizedvalue: Attributes.");

            
            #line 166 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", attribute: \'");

            
            #line 166 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteLiteral("></span>\r\n");

            
            #line 167 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <select");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-Selection\"");

WriteAttribute("id", Tuple.Create(" id=\"", 13028), Tuple.Create("\"", 13053)
, Tuple.Create(Tuple.Create("", 13033), Tuple.Create("Attribute_", 13033), true)
            
            #line 169 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                   , Tuple.Create(Tuple.Create("", 13043), Tuple.Create<System.Object, System.Int32>(Model.Key
, 13043), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 169 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 13085), Tuple.Create("\"", 13172)
            
            #line 169 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                           , Tuple.Create(Tuple.Create("", 13097), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 13097), false)
);

WriteLiteral(" data-bind=\"{\r\n                        \'options\' : SelectionValues.");

            
            #line 171 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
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

            
            #line 177 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                    Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(",\r\n                        \'optionsCaption\' : ");

            
            #line 178 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                       Write(isDefaultValueNullable ? string.Format("'{0}'", System.Web.LocalizationHelpers.Localize("ChooseSelectionValue")) : hasDefaultValue ? "null" : "Attributes." + Model.Key + "() != null ? null : " + string.Format("'{0}'", System.Web.LocalizationHelpers.Localize("ChooseSelectionValue")));

            
            #line default
            #line hidden
WriteLiteral(@" ,
                        'disable' : (SelectionValues.");

            
            #line 179 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" == null || (ReadOnlyContext() != null && ReadOnlyContext() > 0 && IsReadOnly()) && ");

            
            #line 179 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                Write(isReleaseBehaviourAndReleaseAttribute.ToString().ToLowerInvariant());

            
            #line default
            #line hidden
WriteLiteral(" || (SelectionValues.");

            
            #line 179 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" && (SelectionValues.");

            
            #line 179 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(")().length &lt; 1 && Attributes.");

            
            #line 179 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" && (Attributes.");

            
            #line 179 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(@")() != null)),
                    'isalwayseditable' : Attributes.");

            
            #line 180 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                       Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(@",
                    'saveattribute': Attributes.");

            
            #line 181 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(@",
                    'groupname': '");

            
            #line 182 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                              Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral(@"',
                    'displayFormat': '");

            
            #line 183 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                Write((int)format);

            
            #line default
            #line hidden
WriteLiteral("\'\r\n                    }\"");

WriteLiteral(">\r\n                </select>\r\n");

            
            #line 185 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 186 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 189 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.MultiSelectionValue:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <div");

WriteAttribute("id", Tuple.Create(" id=\"", 14706), Tuple.Create("\"", 14731)
, Tuple.Create(Tuple.Create("", 14711), Tuple.Create("Attribute_", 14711), true)
            
            #line 191 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
     , Tuple.Create(Tuple.Create("", 14721), Tuple.Create<System.Object, System.Int32>(Model.Key
, 14721), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 191 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"multiSelection: Attributes.");

            
            #line 191 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", multiSelectionReadOnly: true, attributeKind: AttributeKinds.");

            
            #line 191 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", groupname: \'");

            
            #line 191 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                            Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 14930), Tuple.Create("\"", 15017)
            
            #line 191 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                 , Tuple.Create(Tuple.Create("", 14942), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 14942), false)
);

WriteLiteral("></div>\r\n");

            
            #line 192 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <div");

WriteAttribute("id", Tuple.Create(" id=\"", 15095), Tuple.Create("\"", 15120)
, Tuple.Create(Tuple.Create("", 15100), Tuple.Create("Attribute_", 15100), true)
            
            #line 194 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
     , Tuple.Create(Tuple.Create("", 15110), Tuple.Create<System.Object, System.Int32>(Model.Key
, 15110), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 194 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"multiSelection: Attributes.");

            
            #line 194 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", multiSelectionValues: SelectionValues.");

            
            #line 194 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", multiSelectionReadOnly: ReadOnlyContext, attributeKind: AttributeKinds.");

            
            #line 194 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", groupname: \'");

            
            #line 194 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                    Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 15380), Tuple.Create("\"", 15467)
            
            #line 194 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                 , Tuple.Create(Tuple.Create("", 15392), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 15392), false)
);

WriteLiteral("></div>\r\n");

            
            #line 195 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
            
            #line 196 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 200 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.CombinedValue:
                string combinedCssClass = propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView) ? "ELROTIX-Details-CombinedValue-Viewer" : string.Empty;
    
            
            #line default
            #line hidden
WriteLiteral("            <div");

WriteAttribute("class", Tuple.Create(" class=\"", 15754), Tuple.Create("\"", 15817)
, Tuple.Create(Tuple.Create("", 15762), Tuple.Create("ELROTIX-Details-CombinedValue", 15762), true)
, Tuple.Create(Tuple.Create(" ", 15786), Tuple.Create<System.Object, System.Int32>(combinedCssClass
, 15787), false)
);

WriteLiteral(">\r\n");

            
            #line 202 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                    <span");

WriteLiteral(" class=\"ELROTIX-Details-Value-Combined ELROTIX-Details-CombinedValueFloat\"");

WriteAttribute("id", Tuple.Create(" id=\"", 16030), Tuple.Create("\"", 16067)
, Tuple.Create(Tuple.Create("", 16035), Tuple.Create("Attribute_", 16035), true)
            
            #line 203 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                      , Tuple.Create(Tuple.Create("", 16045), Tuple.Create<System.Object, System.Int32>(Model.Key
, 16045), false)
, Tuple.Create(Tuple.Create("", 16057), Tuple.Create("_FloatPart", 16057), true)
);

WriteLiteral(" data-bind=\"text: Attributes.");

            
            #line 203 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" != null ? Attributes.");

            
            #line 203 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(".FloatPart : null\"");

WriteLiteral("></span>\r\n");

WriteLiteral("                    <span");

WriteLiteral(" class=\"ELROTIX-Details-Value-Combined ELROTIX-Details-CombinedValueSelection\"");

WriteAttribute("id", Tuple.Create(" id=\"", 16264), Tuple.Create("\"", 16310)
, Tuple.Create(Tuple.Create("", 16269), Tuple.Create("Attribute_", 16269), true)
            
            #line 204 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                 , Tuple.Create(Tuple.Create("", 16279), Tuple.Create<System.Object, System.Int32>(Model.Key
, 16279), false)
, Tuple.Create(Tuple.Create("", 16291), Tuple.Create("_SelectionValuePart", 16291), true)
);

WriteLiteral(" data-bind=\"localizedvalue: Attributes.");

            
            #line 204 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" != null ? Attributes.");

            
            #line 204 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(".SelectionValuePart : null, attribute: \'");

            
            #line 204 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteLiteral("></span>\r\n");

            
            #line 205 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                    <input");

WriteAttribute("id", Tuple.Create(" id=\"", 16546), Tuple.Create("\"", 16583)
, Tuple.Create(Tuple.Create("", 16551), Tuple.Create("Attribute_", 16551), true)
            
            #line 207 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
         , Tuple.Create(Tuple.Create("", 16561), Tuple.Create<System.Object, System.Int32>(Model.Key
, 16561), false)
, Tuple.Create(Tuple.Create("", 16573), Tuple.Create("_FloatPart", 16573), true)
);

WriteLiteral(" class=\"ELROTIX-Details-Input\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 207 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"float: Attributes.");

            
            #line 207 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                             Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" != null ? Attributes.");

            
            #line 207 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(".FloatPart : null, spinner: ((ReadOnlyContext() != null && ReadOnlyContext() > 0) ? false : \'float\'), saveattribute: Attributes.");

            
            #line 207 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" != null ? Attributes.");

            
            #line 207 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(".FloatPart : null, saveattributeOptions: { \'AttributePart\' : \'FloatPart\' }, isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 207 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                                        Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteLiteral(" />\r\n");

WriteLiteral("                    <div");

WriteLiteral(" class=\"ELROTIX-Details-CombinedValue-Selection-Wrapper\"");

WriteLiteral(">\r\n                        <select");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-Selection\"");

WriteAttribute("id", Tuple.Create(" id=\"", 17199), Tuple.Create("\"", 17245)
, Tuple.Create(Tuple.Create("", 17204), Tuple.Create("Attribute_", 17204), true)
            
            #line 209 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
   , Tuple.Create(Tuple.Create("", 17214), Tuple.Create<System.Object, System.Int32>(Model.Key
, 17214), false)
, Tuple.Create(Tuple.Create("", 17226), Tuple.Create("_SelectionValuePart", 17226), true)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 209 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"{\r\n                    \'options\' : SelectionValues.");

            
            #line 211 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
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

            
            #line 217 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                    Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" != null ? Attributes.");

            
            #line 217 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(".SelectionValuePart : null,\r\n                    \'optionsCaption\' : \'");

            
            #line 218 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                    Write(System.Web.LocalizationHelpers.Localize("ChooseSelectionValue"));

            
            #line default
            #line hidden
WriteLiteral("\',\r\n                    \'disable\': ReadOnlyContext,\r\n                    \'saveattribute\': Attributes.");

            
            #line 220 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                 Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" != null ? Attributes.");

            
            #line 220 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(".SelectionValuePart : null,\r\n                    \'saveattributeOptions\': { \'AttributePart\' : \'SelectionValuePart\' },\r\n                    \'groupname\': \'");

            
            #line 222 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                        Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\r\n                }\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 18135), Tuple.Create("\"", 18222)
            
            #line 223 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                      , Tuple.Create(Tuple.Create("", 18147), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 18147), false)
);

WriteLiteral("></select>\r\n                    </div>\r\n");

            
            #line 225 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
            
            #line default
            #line hidden
WriteLiteral("            </div>\r\n");

            
            #line 227 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;
            
            #line default
            #line hidden
            
            #line 231 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Html:
                WriteLiteral("            <div");

WriteAttribute("id", Tuple.Create(" id=\"", 18387), Tuple.Create("\"", 18412)
, Tuple.Create(Tuple.Create("", 18392), Tuple.Create("Attribute_", 18392), true)
            
            #line 232 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
 , Tuple.Create(Tuple.Create("", 18402), Tuple.Create<System.Object, System.Int32>(Model.Key
, 18402), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Html\"");

WriteLiteral(">\r\n");

WriteLiteral("                ");

            
            #line 233 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            Write(Html.Raw(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDescription(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)));

            
            #line default
            #line hidden
WriteLiteral("\r\n            </div>\r\n");

            
            #line 235 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                break;            
            
            #line default
            #line hidden
            
            #line 237 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.LongText:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <div");

WriteAttribute("id", Tuple.Create(" id=\"", 18754), Tuple.Create("\"", 18779)
, Tuple.Create(Tuple.Create("", 18759), Tuple.Create("Attribute_", 18759), true)
            
            #line 239 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
     , Tuple.Create(Tuple.Create("", 18769), Tuple.Create<System.Object, System.Int32>(Model.Key
, 18769), false)
);

WriteLiteral(" data-bind=\"extendedHtml: Attributes.");

            
            #line 239 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" class=\"ELROTIX-Details-Html\"");

WriteLiteral("></div>\r\n");

            
            #line 240 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }

                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteLiteral(" type=\"hidden\"");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 18945), Tuple.Create("\"", 18971)
            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 18957), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 18957), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-MultiLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 19018), Tuple.Create("\"", 19043)
, Tuple.Create(Tuple.Create("", 19023), Tuple.Create("Attribute_", 19023), true)
            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                          , Tuple.Create(Tuple.Create("", 19033), Tuple.Create<System.Object, System.Int32>(Model.Key
, 19033), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                 Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", groupname: \'");

            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                            Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\', autosize: true, htmlEditor: Attributes.");

            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", htmlEditorReadOnly: ReadOnlyContext\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 19287), Tuple.Create("\"", 19374)
            
            #line 243 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                             , Tuple.Create(Tuple.Create("", 19299), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 19299), false)
);

WriteLiteral(" />\r\n");

            
            #line 244 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 247 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.LinksValue:
                WriteLiteral("            <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 19501), Tuple.Create("\"", 19526)
, Tuple.Create(Tuple.Create("", 19506), Tuple.Create("attribute_", 19506), true)
            
            #line 248 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
    , Tuple.Create(Tuple.Create("", 19516), Tuple.Create<System.Object, System.Int32>(Model.Key
, 19516), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 248 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                             Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-pz-link-dialog-title=\"");

            
            #line 248 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                         Write(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage));

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"links: Attributes.");

            
            #line 248 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(" != null ? Attributes.");

            
            #line 248 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(".Links : null, disable: ReadOnlyContext, canEditLinks: ");

            
            #line 248 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                   Write((!propertyGridItemModel.IsEditorDisabled).ToString().ToLower());

            
            #line default
            #line hidden
WriteLiteral(" && ReadOnlyContext() == 0, showAsImages: ");

            
            #line 248 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                                                                                                     Write((format == Evvitor.Base.Framework.Configuration.DisplayFormat.ImageLinkCollection).ToString().ToLower());

            
            #line default
            #line hidden
WriteLiteral(", pzLinkDialogContextId: Id()\"");

WriteLiteral("></span>\r\n");

            
            #line 249 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                if (!propertyGridItemModel.IsEditorDisabled && attributeTypeRef.Kind != Evvitor.Base.Framework.Method.KindType.ForceConfigurationView)
                {
                    int maximumNumberOfLinks = Int32.MaxValue;
                    if (attributeType.UpperLimit < 0x7fffffff && attributeType.UpperLimit > 0)
                    {
                        maximumNumberOfLinks = Convert.ToInt32(attributeType.UpperLimit);
                    }
                    
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteLiteral(" type=\"button\"");

WriteLiteral(" class=\"ELROTIX-Details-GeneralDialogButton ELROTIX-Button ELROTIX-Details-Action\"");

WriteAttribute("value", Tuple.Create(" value=\"", 20401), Tuple.Create("\"", 20437)
, Tuple.Create(Tuple.Create("", 20409), Tuple.Create<System.Object, System.Int32>(Evvitor.Base.Resources.Add
, 20409), false)
);

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 20438), Tuple.Create("\"", 20525)
            
            #line 256 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
 , Tuple.Create(Tuple.Create("", 20450), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 20450), false)
);

WriteAttribute("pz-link-dialog-attribute-type", Tuple.Create(" pz-link-dialog-attribute-type=\"", 20526), Tuple.Create("\"", 20570)
            
            #line 256 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                        , Tuple.Create(Tuple.Create("", 20558), Tuple.Create<System.Object, System.Int32>(Model.Key
, 20558), false)
);

WriteAttribute("pz-link-dialog-title", Tuple.Create(" pz-link-dialog-title=\"", 20571), Tuple.Create("\"", 20671)
            
            #line 256 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                           , Tuple.Create(Tuple.Create("", 20594), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 20594), false)
);

WriteAttribute("pz-link-dialog-information", Tuple.Create(" pz-link-dialog-information=\'", 20672), Tuple.Create("\'", 20864)
, Tuple.Create(Tuple.Create("", 20701), Tuple.Create("{", 20701), true)
, Tuple.Create(Tuple.Create("  ", 20702), Tuple.Create("\"groupKey\":", 20704), true)
, Tuple.Create(Tuple.Create(" ", 20715), Tuple.Create("\"", 20716), true)
            
            #line 256 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
, Tuple.Create(Tuple.Create("", 20717), Tuple.Create<System.Object, System.Int32>(propertyGridItemModel.MainModel.Group.Key
, 20717), false)
, Tuple.Create(Tuple.Create("", 20747), Tuple.Create("\",", 20747), true)
, Tuple.Create(Tuple.Create(" ", 20749), Tuple.Create("\"isMultiple\":", 20750), true)
, Tuple.Create(Tuple.Create(" ", 20763), Tuple.Create<System.Object, System.Int32>((maximumNumberOfLinks > 1).ToString().ToLower()
, 20764), false)
, Tuple.Create(Tuple.Create("", 20804), Tuple.Create(",", 20804), true)
, Tuple.Create(Tuple.Create(" ", 20805), Tuple.Create("\"maxFiles\":", 20806), true)
, Tuple.Create(Tuple.Create(" ", 20817), Tuple.Create<System.Object, System.Int32>(maximumNumberOfLinks
, 20818), false)
, Tuple.Create(Tuple.Create("", 20831), Tuple.Create(",", 20831), true)
, Tuple.Create(Tuple.Create(" ", 20832), Tuple.Create("\"maxFileSize\":", 20833), true)
, Tuple.Create(Tuple.Create(" ", 20847), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 20848), false)
, Tuple.Create(Tuple.Create(" ", 20862), Tuple.Create("}", 20863), true)
);

WriteLiteral(" pz-link-dialog");

WriteLiteral(" data-bind=\"buttonize: \'");

            
            #line 256 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                   Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\', attr: { \'pz-link-dialog-context-id\': Id() }, canAddLink: ");

            
            #line 256 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                   Write(maximumNumberOfLinks);

            
            #line default
            #line hidden
WriteLiteral(", angularCompile: true\"");

WriteLiteral(" />\r\n");

            
            #line 258 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 260 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                    case Evvitor.Base.Framework.Method.AttributeDataType.Password:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 21251), Tuple.Create("\"", 21276)
, Tuple.Create(Tuple.Create("", 21256), Tuple.Create("Attribute_", 21256), true)
            
            #line 262 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 21266), Tuple.Create<System.Object, System.Int32>(Model.Key
, 21266), false)
);

WriteLiteral(">********</span>\r\n");

            
            #line 263 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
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

WriteLiteral("                <input");

WriteLiteral(" type=\"password\"");

WriteLiteral(" style=\"display: none\"");

WriteLiteral(" value=\"\"");

WriteLiteral(" /> ");

WriteLiteral("<!-- FF Honeypot field for autocompletion -->\r\n");

WriteLiteral("                <input");

WriteLiteral(" class=\"ELROTIX-Details-Password-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 21635), Tuple.Create("\"", 21660)
, Tuple.Create(Tuple.Create("", 21640), Tuple.Create("Attribute_", 21640), true)
            
            #line 266 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 21650), Tuple.Create<System.Object, System.Int32>(Model.Key
, 21650), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 266 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" type=\"hidden\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 266 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 266 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 266 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                              Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteLiteral(" />\r\n");

            
            #line 267 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
        
                    if (format == Evvitor.Base.Framework.Configuration.DisplayFormat.ChangePassword)
                    {
            
            #line default
            #line hidden
WriteLiteral("                    <div>");

            
            #line 269 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  Write(Evvitor.Base.Resources.PasswordChangeText);

            
            #line default
            #line hidden
WriteLiteral("</div>\r\n");

WriteLiteral("                    <input");

WriteLiteral(" class=\"ELROTIX-Details-Password ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 22112), Tuple.Create("\"", 22145)
, Tuple.Create(Tuple.Create("", 22117), Tuple.Create("Attribute_TypePwd_", 22117), true)
            
            #line 270 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                   , Tuple.Create(Tuple.Create("", 22135), Tuple.Create<System.Object, System.Int32>(Model.Key
, 22135), false)
);

WriteLiteral(" autocomplete=\"new-password\"");

WriteLiteral(" type=\"password\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 270 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"isreadonly: ReadOnlyContext\"");

WriteLiteral(" />\r\n");

WriteLiteral("                    <div>");

            
            #line 271 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  Write(Evvitor.Base.Resources.PasswordRetypeText);

            
            #line default
            #line hidden
WriteLiteral("</div>\r\n");

WriteLiteral("                    <input");

WriteLiteral(" class=\"ELROTIX-Details-Password ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 22433), Tuple.Create("\"", 22468)
, Tuple.Create(Tuple.Create("", 22438), Tuple.Create("Attribute_RetypePwd_", 22438), true)
            
            #line 272 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                   , Tuple.Create(Tuple.Create("", 22458), Tuple.Create<System.Object, System.Int32>(Model.Key
, 22458), false)
);

WriteLiteral(" autocomplete=\"new-password\"");

WriteLiteral(" type=\"password\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 272 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"isreadonly: ReadOnlyContext\"");

WriteLiteral(" />\r\n");

WriteLiteral("                    <div");

WriteLiteral(" class=\"ELROTIX-Details-Password-Error\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 273 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" style=\"display:none\"");

WriteLiteral(">");

            
            #line 273 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                       Write(Evvitor.Base.Resources.PasswordMustMatchText);

            
            #line default
            #line hidden
WriteLiteral("</div>\r\n");

            
            #line 274 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                    }
                    else
                    {
            
            #line default
            #line hidden
WriteLiteral("                    <input");

WriteLiteral(" class=\"ELROTIX-Details-Password ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 22905), Tuple.Create("\"", 22938)
, Tuple.Create(Tuple.Create("", 22910), Tuple.Create("Attribute_TypePwd_", 22910), true)
            
            #line 276 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                   , Tuple.Create(Tuple.Create("", 22928), Tuple.Create<System.Object, System.Int32>(Model.Key
, 22928), false)
);

WriteLiteral(" autocomplete=\"new-password\"");

WriteLiteral(" type=\"password\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 276 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"isreadonly: ReadOnlyContext\"");

WriteLiteral(" />\r\n");

            
            #line 277 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                    }
                }
                break;
            
            #line default
            #line hidden
            
            #line 281 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Email:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <a");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 23308), Tuple.Create("\"", 23333)
, Tuple.Create(Tuple.Create("", 23313), Tuple.Create("Attribute_", 23313), true)
            
            #line 283 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  , Tuple.Create(Tuple.Create("", 23323), Tuple.Create<System.Object, System.Int32>(Model.Key
, 23323), false)
);

WriteLiteral(" data-bind=\"attr: { href: \'mailto:\'+Attributes.");

            
            #line 283 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("() }, text: Attributes.");

            
            #line 283 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></a>\r\n");

            
            #line 284 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 23504), Tuple.Create("\"", 23530)
            
            #line 286 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 23516), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 23516), false)
);

WriteLiteral(" type=\"email\"");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 23591), Tuple.Create("\"", 23616)
, Tuple.Create(Tuple.Create("", 23596), Tuple.Create("Attribute_", 23596), true)
            
            #line 286 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                        , Tuple.Create(Tuple.Create("", 23606), Tuple.Create<System.Object, System.Int32>(Model.Key
, 23606), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 286 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 286 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 286 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 286 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                  Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 23801), Tuple.Create("\"", 23888)
            
            #line 286 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
      , Tuple.Create(Tuple.Create("", 23813), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 23813), false)
);

WriteLiteral(" />\r\n");

            
            #line 287 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 289 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.PhoneNumber:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <a");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 24128), Tuple.Create("\"", 24153)
, Tuple.Create(Tuple.Create("", 24133), Tuple.Create("Attribute_", 24133), true)
            
            #line 291 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  , Tuple.Create(Tuple.Create("", 24143), Tuple.Create<System.Object, System.Int32>(Model.Key
, 24143), false)
);

WriteLiteral(" data-bind=\"attr: { href: \'tel:\'+(Attributes.");

            
            #line 291 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("() == null ? \'\' : Attributes.");

            
            #line 291 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("()).split(\' \').join(\'\') }, text: Attributes.");

            
            #line 291 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                       Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></a>\r\n");

            
            #line 292 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 24384), Tuple.Create("\"", 24410)
            
            #line 294 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 24396), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 24396), false)
);

WriteLiteral(" type=\"text\"");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 24470), Tuple.Create("\"", 24495)
, Tuple.Create(Tuple.Create("", 24475), Tuple.Create("Attribute_", 24475), true)
            
            #line 294 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                        , Tuple.Create(Tuple.Create("", 24485), Tuple.Create<System.Object, System.Int32>(Model.Key
, 24485), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 294 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 294 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 294 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 294 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                  Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 24680), Tuple.Create("\"", 24767)
            
            #line 294 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 24692), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 24692), false)
);

WriteLiteral(" />\r\n");

            
            #line 295 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 297 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.FaxNumber:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <a");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 25005), Tuple.Create("\"", 25030)
, Tuple.Create(Tuple.Create("", 25010), Tuple.Create("Attribute_", 25010), true)
            
            #line 299 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  , Tuple.Create(Tuple.Create("", 25020), Tuple.Create<System.Object, System.Int32>(Model.Key
, 25020), false)
);

WriteLiteral(" data-bind=\"attr: { href: \'fax:\'+(Attributes.");

            
            #line 299 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("() == null ? \'\' : Attributes.");

            
            #line 299 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                               Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("()).split(\' \').join(\'\') }, text: Attributes.");

            
            #line 299 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                      Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></a>\r\n");

            
            #line 300 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 25261), Tuple.Create("\"", 25287)
            
            #line 302 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 25273), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 25273), false)
);

WriteLiteral(" type=\"text\"");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 25347), Tuple.Create("\"", 25372)
, Tuple.Create(Tuple.Create("", 25352), Tuple.Create("Attribute_", 25352), true)
            
            #line 302 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                        , Tuple.Create(Tuple.Create("", 25362), Tuple.Create<System.Object, System.Int32>(Model.Key
, 25362), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 302 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 302 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 302 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 302 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                  Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 25557), Tuple.Create("\"", 25644)
            
            #line 302 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 25569), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 25569), false)
);

WriteLiteral(" />\r\n");

            
            #line 303 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 305 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.SkypeName:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <a");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 25882), Tuple.Create("\"", 25907)
, Tuple.Create(Tuple.Create("", 25887), Tuple.Create("Attribute_", 25887), true)
            
            #line 307 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  , Tuple.Create(Tuple.Create("", 25897), Tuple.Create<System.Object, System.Int32>(Model.Key
, 25897), false)
);

WriteLiteral(" data-bind=\"attr: { href: \'skype:\'+Attributes.");

            
            #line 307 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                           Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("() }, text: Attributes.");

            
            #line 307 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                    Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></a>\r\n");

            
            #line 308 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 26077), Tuple.Create("\"", 26103)
            
            #line 310 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                            , Tuple.Create(Tuple.Create("", 26089), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 26089), false)
);

WriteLiteral(" type=\"text\"");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 26163), Tuple.Create("\"", 26188)
, Tuple.Create(Tuple.Create("", 26168), Tuple.Create("Attribute_", 26168), true)
            
            #line 310 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                        , Tuple.Create(Tuple.Create("", 26178), Tuple.Create<System.Object, System.Int32>(Model.Key
, 26178), false)
);

WriteLiteral(" data-pz-attribute=\"");

            
            #line 310 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                              Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 310 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 310 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 310 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                                  Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 26373), Tuple.Create("\"", 26460)
            
            #line 310 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
, Tuple.Create(Tuple.Create("", 26385), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 26385), false)
);

WriteLiteral(" />\r\n");

            
            #line 311 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 313 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.SipAddress:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <a");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 26699), Tuple.Create("\"", 26724)
, Tuple.Create(Tuple.Create("", 26704), Tuple.Create("Attribute_", 26704), true)
, Tuple.Create(Tuple.Create("", 26714), Tuple.Create<System.Object, System.Int32>(Model.Key
, 26714), false)
);

WriteLiteral(" data-bind=\"attr: { href: \'sip:\'+Attributes.");

Write(Model.Key);

WriteLiteral("() }, text: Attributes.");

Write(Model.Key);

WriteLiteral("\"");

WriteLiteral(" ></a>\r\n");

            
            #line 316 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <input");

WriteAttribute("maxlength", Tuple.Create(" maxlength=\"", 26893), Tuple.Create("\"", 26919)
, Tuple.Create(Tuple.Create("", 26905), Tuple.Create<System.Object, System.Int32>(maximumTextLength
, 26905), false)
);

WriteLiteral(" type=\"text\"");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 26979), Tuple.Create("\"", 27004)
, Tuple.Create(Tuple.Create("", 26984), Tuple.Create("Attribute_", 26984), true)
, Tuple.Create(Tuple.Create("", 26994), Tuple.Create<System.Object, System.Int32>(Model.Key
, 26994), false)
);

WriteLiteral(" data-pz-attribute=\"");

Write(Model.Key);

WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

Write(Model.Key);

WriteLiteral(", saveattribute: Attributes.");

Write(Model.Key);

WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

Write(propertyGridItemModel.MainModel.Group.Key);

WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 27189), Tuple.Create("\"", 27276)
, Tuple.Create(Tuple.Create("", 27201), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 27201), false)
);

WriteLiteral(" />\r\n");

            
            #line 319 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 321 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Color:
                if (propertyGridItemModel.IsEditorDisabled)
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 27462), Tuple.Create("\"", 27487)
, Tuple.Create(Tuple.Create("", 27467), Tuple.Create("Attribute_", 27467), true)
            
            #line 323 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 27477), Tuple.Create<System.Object, System.Int32>(Model.Key
, 27477), false)
);

WriteLiteral(" data-bind=\"attr: { style: \'background-color:\'+Attributes.");

            
            #line 323 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                  Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("() }, text: Attributes.");

            
            #line 323 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral("></span>\r\n");

            
            #line 324 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
            #line default
            #line hidden
WriteLiteral("                <div>\r\n                    <input");

WriteLiteral(" type=\"text\"");

WriteAttribute("id", Tuple.Create(" id=\"", 27711), Tuple.Create("\"", 27736)
, Tuple.Create(Tuple.Create("", 27716), Tuple.Create("Attribute_", 27716), true)
            
            #line 326 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
  , Tuple.Create(Tuple.Create("", 27726), Tuple.Create<System.Object, System.Int32>(Model.Key
, 27726), false)
);

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 326 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                          Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"colorvalue: Attributes.");

            
            #line 326 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                        Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 326 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 326 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                              Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 27973), Tuple.Create("\"", 28060)
            
            #line 326 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
          , Tuple.Create(Tuple.Create("", 27985), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 27985), false)
);

WriteLiteral(" />\r\n                    <span");

WriteLiteral(" class=\"input-group-addon ELROTIX-Details-DialogButton\"");

WriteLiteral("><i");

WriteLiteral(" style=\"margin-top: 2px;\"");

WriteLiteral("></i></span>\r\n                </div>\r\n");

            
            #line 328 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                
            
            #line default
            #line hidden
            
            #line 329 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
           break;
            
            #line default
            #line hidden
            
            #line 332 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Certificate:
                if (propertyGridItemModel.IsEditorDisabled || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.ForceConfigurationView))
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 28443), Tuple.Create("\"", 28468)
, Tuple.Create(Tuple.Create("", 28448), Tuple.Create("Attribute_", 28448), true)
            
            #line 334 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 28458), Tuple.Create<System.Object, System.Int32>(Model.Key
, 28458), false)
);

WriteLiteral(">********</span>\r\n");

            
            #line 335 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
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

WriteLiteral("                <input");

WriteLiteral(" type=\"password\"");

WriteLiteral(" style=\"display: none\"");

WriteLiteral(" value=\"\"");

WriteLiteral(" /> ");

WriteLiteral("<!-- FF Honeypot field for autocompletion -->\r\n");

WriteLiteral("                <input");

WriteLiteral(" class=\"ELROTIX-Details-Input ELROTIX-Details-SingleLine\"");

WriteAttribute("id", Tuple.Create(" id=\"", 28840), Tuple.Create("\"", 28865)
, Tuple.Create(Tuple.Create("", 28845), Tuple.Create("Attribute_", 28845), true)
            
            #line 338 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
   , Tuple.Create(Tuple.Create("", 28855), Tuple.Create<System.Object, System.Int32>(Model.Key
, 28855), false)
);

WriteLiteral("  autocomplete=\"new-password\"");

WriteLiteral(" type=\"password\"");

WriteLiteral(" data-pz-attribute=\"");

            
            #line 338 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                         Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral("\"");

WriteLiteral(" data-bind=\"value: Attributes.");

            
            #line 338 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                     Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", saveattribute: Attributes.");

            
            #line 338 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                            Write(Model.Key);

            
            #line default
            #line hidden
WriteLiteral(", isreadonly: ReadOnlyContext, groupname: \'");

            
            #line 338 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                                                                                                                                                                                                                                              Write(propertyGridItemModel.MainModel.Group.Key);

            
            #line default
            #line hidden
WriteLiteral("\'\"");

WriteAttribute("accesskey", Tuple.Create(" accesskey=\"", 29095), Tuple.Create("\"", 29182)
            
            #line 338 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            , Tuple.Create(Tuple.Create("", 29107), Tuple.Create<System.Object, System.Int32>(Evvitor.FrameworkServicesLocalizationUtility.GetLocalizedAccessKey(Model, Evvitor.Base.WebUtilities.WebApplication.Current.StorageContext.Storage)
, 29107), false)
);

WriteLiteral(" />\r\n");

            
            #line 339 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 341 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.AndChain:
                if (propertyGridItemModel.IsEditorDisabled)
                {
            
            #line default
            #line hidden
WriteLiteral("                <span");

WriteLiteral(" class=\"ELROTIX-Details-Value\"");

WriteAttribute("id", Tuple.Create(" id=\"", 29374), Tuple.Create("\"", 29399)
, Tuple.Create(Tuple.Create("", 29379), Tuple.Create("Attribute_", 29379), true)
            
            #line 343 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
       , Tuple.Create(Tuple.Create("", 29389), Tuple.Create<System.Object, System.Int32>(Model.Key
, 29389), false)
);

WriteLiteral(">...</span>\r\n");

            
            #line 344 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                else
                {
            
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

WriteLiteral("></span> Remove Group</button>\r\n                    </div>\r\n                    <div");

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

WriteLiteral("></query-builder>\r\n                                </div>\r\n                                <div");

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

WriteLiteral("></span></button>\r\n                                    </div>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n");

            
            #line 380 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                }
                break;
            
            #line default
            #line hidden
            
            #line 383 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            case Evvitor.Base.Framework.Method.AttributeDataType.Unknown:
            case Evvitor.Base.Framework.Method.AttributeDataType.Primary:
            case Evvitor.Base.Framework.Method.AttributeDataType.Location:
            case Evvitor.Base.Framework.Method.AttributeDataType._End:
                break;
        }
            
            #line default
            #line hidden
WriteLiteral("\r\n\r\n");

            
            #line 391 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
if (((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.MandatoryError) || ((Evvitor.Base.Framework.Method.KindType)attributeTypeRef.Kind).HasFlag(Evvitor.Base.Framework.Method.KindType.MandatoryWarning))
{
            
            #line default
            #line hidden
            
            #line 393 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
            Write(Html.Raw("</div>"));

            
            #line default
            #line hidden
            
            #line 393 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
                                      
}

            
            #line default
            #line hidden
WriteLiteral("\r\n</div>\r\n");

            
            #line 395 "D:\GitAllProjects\base.plugin\Evvitor.Web.Plugin.Base\Areas\BasePlugin\Views\Details\Attribute.cshtml"
}
        }
    }
}
#pragma warning restore 1591
