/*
 * Creates a custom attribute when the entity is a create-attribute customization. Configure checks
 * the entity type, reads and trims the identifier, and passes it to
 * CustomizationUtility.CreateAttribute along with culture-keyed names and descriptions and the
 * typed optional settings. The defaults passed for those settings are: language independent true,
 * multi-line text, maximum text length 255, and lower and upper limits spanning the full int
 * range. Exceptions are logged and turned into a false result, so callers only ever see success or
 * failure.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using LoggingUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility;
using StorageUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Framework.Services.Customizations
{
  /// <summary>
  /// Creates a custom attribute from a customization entity; every optional setting falls back to a
  /// default when the entity does not provide it.
  /// </summary>
  public class CreateAttributeCustomization : ConfigCustomizationBase
  {
    #region Fields

    /// <summary>
    /// Configure compares this value against entity.Type, and ConfigurationEntityType returns it.
    /// </summary>
    internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE";

    #endregion
    #region Public properties

    public override string ConfigurationEntityType => TYPE;

    #endregion
    #region Public Methods

    /// <summary>
    /// Returns true only when CreateAttribute runs without throwing. It returns false for a null
    /// entity, a different entity type, a blank identifier or any exception.
    /// </summary>
    public override bool Configure(IContext context, IEntity entity)
    {
      try
      { 
        // The null check comes first, so entity.Type is never read from a null entity. The
        // comparison ignores case, so an entity typed "otx_customization_create_attribute" is also
        // accepted.
        if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type))
        {
          return false;
        }
        // The identifier is trimmed so surrounding whitespace does not become part of it; a blank
        // identifier stops the creation.
        var attributeId = StorageUtility.GetAttributeValue<string>(entity, "AT_ID", CultureInfo.InvariantCulture)?.Trim();

        if (string.IsNullOrWhiteSpace(attributeId))
        {
          return false;
        }

        // Names and descriptions are keyed by culture; a duplicate culture makes ToDictionary
        // throw, which is logged and returns false.
        CustomizationUtility.CreateAttribute(this, context, attributeId,
                                             names: entity.GetAttributes("AT_NAME".YieldThis())
                                                         .ToDictionary(a => a.Culture, a => $"{a.Value}"),
                                             descriptions: entity.GetAttributes("AT_DESC".YieldThis())
                                                                .ToDictionary(a => a.Culture, a => $"{a.Value}"),
                                             isInvariantCulture: StorageUtility.GetAttributeValue(
                                                                    entity, "ATX_ATTRIBUTE_LANGUAGE_INDEPENDENT",
                                                                    true, CultureInfo.InvariantCulture),
                                             dataType: StorageUtility.GetAttributeValue(entity, "ATX_ATTRIBUTE_DATA_TYPE",
                                                                                    AttributeDataType.MultiLineText,
                                                                                    CultureInfo.InvariantCulture),
                                             maximumTextLength: StorageUtility.GetAttributeValue(
                                                              entity,
                                                              "ATX_ATTRIBUTE_MAXIMUM_TEXT_LENGTH", 255,
                                                              CultureInfo.InvariantCulture),
                                             lowerLimit: StorageUtility.GetAttributeValue(
                                                           entity,
                                                           "ATX_ATTRIBUTE_LOWER_LIMIT", int.MinValue,
                                                           CultureInfo.InvariantCulture),
                                             upperLimit: StorageUtility.GetAttributeValue(
                                                           entity,
                                                           "ATX_ATTRIBUTE_UPPER_LIMIT", int.MaxValue,
                                                           CultureInfo.InvariantCulture));

        // This line is reached only after every attribute read, both dictionary builds and the
        // CreateAttribute call have completed without an exception.
        return true;
      }
      catch (Exception exception)
      {
        // The catch covers failures in reading attribute values, building the name and description
        // dictionaries, and creating the attribute. None of these exceptions reaches the caller.
        LoggingUtility.LogException(exception);

        return false;
      }
    }

    #endregion
  }
}
