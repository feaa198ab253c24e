/*
 * Adds or updates one entry of the property collection from a customization item's ATX_KEY and
 * ATX_VALUE attributes. The entity type must match case-insensitively, and both values must be
 * non-blank. Exceptions are logged and reported as false.
 */
#region using

using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

#endregion

namespace Evvitor.Base.Framework.Services.Customizations
{
  public class ExtendPropertyCollectionCustomization : ConfigCustomizationBase
  {
    private const string CONFIG_ENTITY_TYPE = "OTX_CUSTOMIZATION_EXTEND_PROPERTY_COLLECTION";

    public override string ConfigurationEntityType => CONFIG_ENTITY_TYPE;

    public override bool Configure(IContext context, IEntity entity)
    {
      try
      {
        if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(CONFIG_ENTITY_TYPE, entity.Type))
        {
          return false;
        }

        var key = StorageUtility.GetAttributeValue<string>(entity, "ATX_KEY", CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(key))
        {
          return false;
        }

        var value = StorageUtility.GetAttributeValue<string>(entity, "ATX_VALUE", CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(value))
        {
          return false;
        }

        // Reached only with a non-blank key and value; whitespace inside either is kept as read.
        this.AddOrUpdatePropertyCollectionEntry(context, key, value);
        return true;
      }
      catch (Exception ex)
      {
        ex.LogException();
        return false;
      }
    }
  }
}
