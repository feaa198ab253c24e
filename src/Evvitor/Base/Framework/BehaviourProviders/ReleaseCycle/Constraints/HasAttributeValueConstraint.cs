using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// The target entity must have an attribute with a specific value
  /// </summary>
  public class HasAttributeValueConstraint : TransitionConstraintBase {
    /// <summary>
    /// Represents the attributes to check
    /// </summary>
    private readonly HashSet<string> _attributes;

    /// <summary>
    /// Represents the attribute value
    /// </summary>
    private readonly string _attributeValue;

    /// <summary>
    /// Indicates if the constraint should be inverted
    /// </summary>
    private readonly bool _isInverse;


    /// <summary>
    /// The constructure of the constraint
    /// </summary>
    /// <param name="settings">The configuration settings</param>
    public HasAttributeValueConstraint(ConstraintSetting settings) {
      // With null settings, _attributes stays null and IsMatched would throw when it iterates it.
      if (settings == null) { return; }

      KeyValueSetting setting;
      _attributes = settings.TryGetValue("Attributes", out setting)
        ? setting.SplitValueToHashSet()
        : new HashSet<string>();

      if (settings.TryGetValue("AttributeValue", out setting)) { _attributeValue = setting.Value; }
      // A missing or unparsable IsInverse value means false.
      _isInverse = (settings.TryGetValue("IsInverse", out setting) && bool.TryParse(setting.Value, out bool result)) && result;
    }

    /// <summary>
    /// Check only exists
    /// </summary>
    private bool CheckOnlyExists => string.IsNullOrWhiteSpace(_attributeValue);

    /// <summary>
    /// Checks whether the Given Entity is matched with the given value
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">Indicates the user who can perform the transition as parameter</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns True if the element is matched with the Conditions otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      if (entity == null) { return false; }

      // The entity's own storage context takes priority; the ambient context is only a fallback.
      var context = (entity.Storage as ApplicationLayerStorage)?.Context
                    ?? ServiceLocator.Current.GetService<IContextService>()?.Current;
      if (context == null) { return false; }

      var cultures = context.DataCultures;
      IEnumerable<CultureInfo> cultureToCheck = Enumerable.Empty<CultureInfo>();
      IAttributeType attributesType = null;
      foreach (var attribute in _attributes) {
        // Names with this prefix are checked only in the invariant culture and without a type
        // lookup.
        if (attribute.StartsWith("application/x-attribute.", System.StringComparison.Ordinal)) {
          cultureToCheck = StorageUtility.YieldThis(CultureInfo.InvariantCulture);
          attributesType = null;
        } else {
          attributesType = MethodHelper.GetAttributeType(context.Method, attribute);
          // Attributes unknown to the method are skipped, so they neither pass nor fail the rule.
          if (attributesType == null) { continue; }

          // A culture-specific attribute must satisfy the rule in every data culture.
          cultureToCheck = !attributesType.IsInvariantCulture
            ? cultures : StorageUtility.YieldThis(CultureInfo.InvariantCulture);
        }

        foreach (var culture in cultureToCheck) {
          //Null is a valid value
          var entityAttribute = entity.GetAttribute(attribute, culture);

          // Values are compared as formatted strings, so the configured value is first converted
          // to the storage form of the attribute's type.
          string entityValueString = entityAttribute?.Value == null
                                   ? null : string.Format("{0}", entityAttribute.Value);
          string attributeValueString = string.IsNullOrWhiteSpace(_attributeValue)
                                      ? null : string.Format("{0}",
                                                   attributesType == null
                                                     ? _attributeValue
                                                     : AttributeProxy.ConvertToStorageValue(attributesType.DataType, attributesType, culture, context.Storage, _attributeValue));

          //Inverse only: do not fail if entity does not have the attribute
          if (_isInverse) {
            if (entityAttribute == null || entityValueString == null) { continue; }
            if (!(CheckOnlyExists ? !string.IsNullOrWhiteSpace(entityValueString) : attributeValueString == entityValueString)) { continue; }
            return false;

          } else {
            // Normal mode fails on the first culture where the attribute is missing or does not
            // match.
            if (entityAttribute != null && entityValueString != null) {
              if (CheckOnlyExists ? !string.IsNullOrWhiteSpace(entityValueString) : attributeValueString == entityValueString) { continue; }
            }
            return false;
          }
        }
      }

      // An empty attribute list passes.
      return true;
    }
  }
}
