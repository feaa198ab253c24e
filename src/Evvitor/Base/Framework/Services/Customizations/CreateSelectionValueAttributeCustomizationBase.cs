/*
 * Base for customizations that create selection-value attributes. It sets the facet view filter
 * implementation to "SelectionValueFilter". When the customization item names a selection filter
 * service item, it also points the new attribute type reference at that item's external endpoint.
 * Request URL, method, headers and basic-auth credentials are read from the referenced item and
 * copied into the filter settings.
 */
#region using

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System.Globalization;

#endregion

namespace Evvitor.Base.Framework.Services.Customizations
{
  public abstract class CreateSelectionValueAttributeCustomizationBase : CreateAttributeCustomizationBase
  {
    protected CreateSelectionValueAttributeCustomizationBase(string configurationEntityType)
      : base(configurationEntityType)
    {
    }

    protected override string FacetViewFilterImplementation => "SelectionValueFilter";

    /// <summary>
    /// The base handling runs first; the external filter is set only when the referenced service
    /// item exists and has a non-blank request URL, otherwise the reference keeps whatever the base
    /// produced.
    /// </summary>
    protected override void OnAttributeRefCreated(AttributeType attributeType, AttributeTypeRef attributeTypeRef, IContext context, IEntity entity)
    {
      base.OnAttributeRefCreated(attributeType, attributeTypeRef, context, entity);
      // The service item is located by its origin key, taken from the customization item's
      // ATX_CUSTOMIZATION_SELECTION_FILTER_SERVICE attribute.
      var orig = StorageUtility.LoadByOriginKey<IItem>(entity.Storage, StorageUtility.GetAttributeValue<string>(entity, "ATX_CUSTOMIZATION_SELECTION_FILTER_SERVICE", CultureInfo.InvariantCulture));

      if (orig == null)
      {
        return;
      }

      var requestUrl = orig.GetAttributeValue<string>("ATX_REQUEST_URL", CultureInfo.InvariantCulture);

      if (string.IsNullOrWhiteSpace(requestUrl))
      {
        return;
      }

      var requestMethod = orig.GetAttributeValue<string>("ATX_REQUEST_HTTP_METHOD", CultureInfo.InvariantCulture);
      // Only the headers pass through CryptoUtility.TryDecrypt; the method, user name and password
      // are copied as read.
      var requestHeaders = CryptoUtility.TryDecrypt(orig.GetAttributeValue<string>("ATX_REQUEST_HTTP_HEADERS", CultureInfo.InvariantCulture));

      var username = orig.GetAttributeValue<string>("ATX_REQUEST_BASIC_AUTH_USERNAME", CultureInfo.InvariantCulture);
      var password = orig.GetAttributeValue<string>("ATX_REQUEST_BASIC_AUTH_PASSWORD", CultureInfo.InvariantCulture);

      // Replaces any earlier selection filter definition, so the five endpoint settings below are
      // its only settings.
      attributeTypeRef.SelectionFilterDefinition = new AttributeSelectionFilterDefinition { Implementation = "ExternalSystemValuesSelectionFilter" };

      attributeTypeRef.SelectionFilterDefinition.Settings.Clear();
      attributeTypeRef.SelectionFilterDefinition.Settings.Add(new Configuration.KeyValueSetting { Name = "EndpointUrl", Value = requestUrl });
      attributeTypeRef.SelectionFilterDefinition.Settings.Add(new Configuration.KeyValueSetting { Name = "EndpointMethod", Value = requestMethod });
      attributeTypeRef.SelectionFilterDefinition.Settings.Add(new Configuration.KeyValueSetting { Name = "EndpointHeaders", Value = requestHeaders });
      attributeTypeRef.SelectionFilterDefinition.Settings.Add(new Configuration.KeyValueSetting { Name = "EndpointBasicAuthUserName", Value = username });
      attributeTypeRef.SelectionFilterDefinition.Settings.Add(new Configuration.KeyValueSetting { Name = "EndpointBasicAuthPassword", Value = password });
    }
  }
}
