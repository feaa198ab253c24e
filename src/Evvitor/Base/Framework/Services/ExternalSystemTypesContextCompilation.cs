/*
 * When a context built from the "Evvitor Web Storage Collection" template has been configured,
 * this adds one text attribute for each enabled external system type customization stored in the
 * system admin storage. Each attribute is linked to the OTX_STORAGE item type and placed in the
 * ExternalSystemConnections group of the Detail view. All of the work happens in OnConfigured, and
 * the other three lifecycle hooks are empty. The code needs the IContextService from
 * ServiceLocator to expose a SysAdminContext. After each attribute is added, the view content and
 * item type are reprocessed and the data source of the Storages facet's Detail view is initialized
 * again.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Customizations;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Services
{
  public class ExternalSystemTypesContextCompilation : IContextCompilation
  {
    public void OnCompiled(IContext context) { }

    public void OnCompiling(IContext context) { }

    public void OnConfigured(IContext context)
    {
      // Contexts built from any other template are left untouched. The comparison is exact and
      // case-sensitive.
      if (context.TemplateName != "Evvitor Web Storage Collection")
        return;

      var contextService = ServiceLocator.Current.GetService<IContextService>(null);

      // Each condition both guards and binds a variable used later: facetType for the final data
      // source initialization, and method and it for AfterSerialization. If any of them is
      // missing, nothing is added.
      if (contextService.SysAdminContext == null
          || !context.RuleSet.FacetTypes.TryGetValue("Storages", out var facetType)
          || !(context.Method is FrameworkServices.Configuration.Method.Method method)
          || !context.Method.ItemTypes.TryGetValue("OTX_STORAGE", out var itemType)
          || !(itemType is FrameworkServices.Configuration.Method.ItemType it))
      {
        return;
      }

      var adminStorage = contextService.SysAdminContext.Storage;
      // Only external system type customization entities whose enabled attribute equals true are
      // returned, read with invariant culture and limited to those the caller may open.
      var externalSystemTypes = StorageFindEntitiesUtility.FindEntities(adminStorage,
                                                                        null,
                                                                        -1,
                                                                        null,
                                                                        new[] { "OTX_CUSTOMIZATION_EXTERNAL_SYSTEM_TYPE" },
                                                                        new ViewAttributeFilter("ATX_CUSTOMIZATION_ENABLED", true, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                                                                        CultureInfo.InvariantCulture,
                                                                        null,
                                                                        null,
                                                                        null,
                                                                        LastVersionStrategy.DetectFromRole,
                                                                        PermissionType.OpenElement);

      foreach (var externalSystemType in externalSystemTypes)
      {
        // AT_ID supplies the key for the generated attribute. Entities with an empty or whitespace
        // ID are skipped.
        var key = externalSystemType.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture);

        if (!string.IsNullOrWhiteSpace(key))
        {
          // This stays false unless the LoadPackage callback runs and sets it. It chooses between
          // multi-line and single-line text for the attribute.
          var allowMultiple = false;

          Customizations.CreateExternalSystemTypeCustomization.LoadPackage(contextService.SysAdminContext,
                                                                       externalSystemType,
                                                                       (_, type) =>
                                                                       {
                                                                         allowMultiple = type.AllowMultiple;
                                                                       });

          // For example, an AT_ID of "sap" gives the key "EXTERNAL_SYSTEM_SAP", so IDs that differ
          // only in case produce the same key.
          var attributeTypeKey = "EXTERNAL_SYSTEM_" + key.ToUpperInvariant();
          var names = CustomizationUtility.GetNames(null, externalSystemType);
          var descriptions = CustomizationUtility.GetDescriptions(null, externalSystemType);
          var tooltips = CustomizationUtility.GetToolTips(null, externalSystemType);
          // The names, descriptions and tooltips come from the customization entity, so the
          // attribute shows the external system type's own labels.
          var attributeType = CustomizationUtility.CreateAttribute(null,
                                                                   context,
                                                                   attributeTypeKey,
                                                                   names,
                                                                   descriptions,
                                                                   tooltips,
                                                                   null,
                                                                   true,
                                                                   allowMultiple ? AttributeDataType.MultiLineText : AttributeDataType.SingleLineText,
                                                                   null,
                                                                   null,
                                                                   null,
                                                                   null);
          // This attaches the new attribute type to the OTX_STORAGE item type under the same key.
          var link = CustomizationUtility.CreateAttributeTypeReference(null,
                                                                       context,
                                                                       "OTX_STORAGE",
                                                                       attributeTypeKey,
                                                                       null,
                                                                       null);

          // The changing handler and the selection filter are named by string, and the filter uses
          // an assembly-qualified type name.
          link.ChangingEventHandlerDefinition = new AttributeChangingEventHandlerDefinition
          {
            Implementation = "LinkedExternalSystemsChangingEventHandler"
          };

          link.SelectionFilterDefinition = new AttributeSelectionFilterDefinition
                                        {
                                          Implementation = "Evvitor.Base.WebUtilities.ExternalSystemSelectionFilter, Evvitor.Base.WebUtilities"
                                        };
          
          // A missing view, content or group returns from the whole method, not just this
          // iteration. Any remaining external system types are then skipped, but the attribute and
          // link already created for the current one remain.
          if (!context.Views.ViewDefinitions.TryGetValue("Detail", out var view)
              || !view.ContentDefinitions.TryGetValue("Detail", out var content)
              || !content.Groups.TryGetValue("ExternalSystemConnections", out var externalSystemConnectionsGroup))
            return;

          // The check against Items prevents a second entry when the group already holds this key.
          // The added entry is always editable.
          if (!externalSystemConnectionsGroup.Items.TryGetValue(attributeType.Key, out _))
            externalSystemConnectionsGroup.OrderedItems.Add(new FrameworkServices.Configuration.Attribute { Key = attributeType.Key, IsAlwaysEditable = true });

          // The content and the item type are reprocessed so that the newly added group item and
          // attribute link are taken into account.
          content.AfterDeserialization(context.Views.GroupDefinitions);
          it.AfterSerialization(method);

          // This uses the indexer rather than TryGetValue, so a missing Detail facet view is not
          // skipped quietly. The initialization runs once per external system type.
          var facetView = facetType.FacetViews["Detail"];
          facetView.DataSource.Initialize(context, facetView);
        }
      }
    }

    public void OnConfiguring(IContext context) { }
  }
}
