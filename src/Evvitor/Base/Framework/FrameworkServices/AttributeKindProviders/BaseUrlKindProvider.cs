/*
 * Decides attribute kinds by whether the entity's storage has been created. Until the
 * ATX_STORAGE_CREATED flag reads true, every attribute is reported as informative; after that,
 * each attribute keeps the kind declared on its type reference.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.AttributeKindProviders
{
  public class BaseUrlKindProvider : IAttributeKindProvider
  {
    public KindType GetAttributeKind(IMethod method, IEntity entity, AttributeTypeRef attributeType)
    {
      if (!entity.GetAttributeValue<bool>("ATX_STORAGE_CREATED", CultureInfo.InvariantCulture))
      {
        return KindType.Informative;
      }

      return attributeType.Kind;
    }

    public IDictionary<AttributeTypeRef, KindType> GetAttributeKinds(IMethod method, IEntity entity)
    {
      Dictionary<AttributeTypeRef, KindType> result = new Dictionary<AttributeTypeRef, KindType>();

      IEntityType entityType = MethodHelper.FindEntityType(method, entity);
      // If the entity's type cannot be found, the method returns an empty map instead of failing.
      if (entityType == null)
      {
        return result;
      }

      foreach (AttributeTypeRef attributeType in entityType.AttributeTypeRefs.Values)
      {
        // Add throws if the same type reference appears twice among the values.
        result.Add(attributeType, GetAttributeKind(method, entity, attributeType));
      }

      return result;
    }
  }
}
