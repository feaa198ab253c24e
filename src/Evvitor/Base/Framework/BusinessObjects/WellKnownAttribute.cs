/*
 * Pairs one attribute type name with an optional value provider and forwards each read, write and
 * write-permission check to that provider, passing the stored type name along. With no provider,
 * CanWrite returns false and GetValue and SetValue return null. The null-conditional chain means
 * CheckNull runs only on a result the provider actually returned.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BusinessObjects
{
 public class WellKnownAttribute
 {
  private readonly IAttributeValueProvider _attributeValueProvider;

  public WellKnownAttribute(string wellKnownAttributeType, IAttributeValueProvider attributeValueProvider)
  {
   WellKnownAttributeType = wellKnownAttributeType;
   _attributeValueProvider = attributeValueProvider;
  }

  public string WellKnownAttributeType { get; }

  public bool CanWrite(IContext context, IEntity entity, CultureInfo culture)
  {
   return _attributeValueProvider?.CanWrite(context, entity, culture, WellKnownAttributeType) ?? false;
  }

  public object GetValue(IContext context, IEntity entity, CultureInfo culture)
  {
   return _attributeValueProvider?.GetValue(context, entity, culture, WellKnownAttributeType);
  }

  public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, object value)
  {
   return _attributeValueProvider?.SetValue(context, entity, culture, WellKnownAttributeType, value).CheckNull();
  }
 }
}
