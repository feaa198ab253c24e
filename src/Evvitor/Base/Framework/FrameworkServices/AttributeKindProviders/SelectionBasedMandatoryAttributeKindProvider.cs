/*
 * Makes attributes mandatory depending on the value of one selection attribute of the entity. The
 * setting names that attribute under AttributeType. Each setting whose name starts with ATX_ or
 * AT_ maps a target attribute key to the value that makes that attribute mandatory.
 * GetAttributeKind answers for one attribute and otherwise falls back to its declared kind.
 * GetAttributeKinds returns only the attributes that become mandatory.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.AttributeKindProviders
{
  public class SelectionBasedMandatoryAttributeKindProvider : IAttributeKindProvider
  {
    private readonly string _attributeType;
    private readonly Dictionary<string, string> _selections = new Dictionary<string, string>();

    public SelectionBasedMandatoryAttributeKindProvider(AttributeKindProviderSetting setting)
    {
      // Without an AttributeType setting this stays null. GetAttributeKind then returns declared
      // kinds, and GetAttributeKinds returns an empty map.
      _attributeType = setting.TryGetValue("AttributeType", out KeyValueSetting kvp) ? kvp.Value : null;
      foreach (KeyValueSetting selection in setting.Settings.Where(s =>
        s.Name.StartsWith("ATX_", StringComparison.OrdinalIgnoreCase) ||
        s.Name.StartsWith("AT_", StringComparison.OrdinalIgnoreCase)
      ))
      {
        // Dictionary.Add throws on a duplicate setting name. Keys compare with the default,
        // case-sensitive comparer, while the prefix filter ignores case.
        _selections.Add(selection.Name, selection.Value);
      }
    }

    public KindType GetAttributeKind(IMethod method, IEntity entity, AttributeTypeRef attributeType)
    {
      // For example, suppose AttributeType names AT_X and a setting AT_Y has the value Open. AT_Y
      // becomes mandatory when the entity's AT_X reads open in any letter case.
      if (!string.IsNullOrWhiteSpace(_attributeType) && _selections.TryGetValue(attributeType.Key, out string selectedValue) && selectedValue.Equals(entity.GetAttributeValue<string>(_attributeType), StringComparison.OrdinalIgnoreCase))
      {
        return KindType.Mandatory;
      }

      return attributeType.Kind;
    }

    public IDictionary<AttributeTypeRef, KindType> GetAttributeKinds(IMethod method, IEntity entity)
    {
      Dictionary<AttributeTypeRef, KindType> result = new Dictionary<AttributeTypeRef, KindType>();
      if (string.IsNullOrWhiteSpace(_attributeType))
      {
        return result;
      }

      IEntityType entityType = MethodHelper.FindEntityType(method, entity);
      if (entityType == null)
      {
        return result;
      }

      // Selections whose value does not match, or whose key is not an attribute of the entity
      // type, are left out entirely. They are not returned with their declared kind.
      foreach (KeyValuePair<string, string> selection in _selections)
      {
        if (!selection.Value.Equals(entity.GetAttributeValue<string>(_attributeType), StringComparison.OrdinalIgnoreCase) ||
            !entityType.AttributeTypeRefs.TryGetValue(selection.Key, out AttributeTypeRef attributeType))
        {
          continue;
        }

        result.Add(attributeType, KindType.Mandatory);
      }

      return result;
    }
  }
}
