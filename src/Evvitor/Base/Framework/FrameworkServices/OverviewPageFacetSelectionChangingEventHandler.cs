/*
 * Clears attributes that take their values from an overview page facet filter when the watched
 * attribute changes. It leaves the incoming value itself untouched. The constructor reads an
 * optional TargetAttribute setting. If it is set, only that attribute is examined; otherwise
 * GetAttributes is passed null instead of a name list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class OverviewPageFacetSelectionChangingEventHandler : IAttributeChangingEventHandler
  {
    private readonly IContextService _contextService;

    private readonly string _targetAttribute;

    public OverviewPageFacetSelectionChangingEventHandler(SettingsBase settings)
    {
      _contextService = ServiceLocator.Current.GetService<IContextService>();
      if (settings != null)
      {
        _targetAttribute = settings.TryGetValue("TargetAttribute", out KeyValueSetting setting)
                             ? setting.Value
                             : null;
      }
    }

    public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
    {
      // The context is read before the argument checks, and its Method supplies each attribute's
      // selection filter below.
      IContext context = _contextService.Current;

      if (entity == null)
      {
        throw new ParameterException(nameof(entity), nameof(OnValueChange));
      }

      if (string.IsNullOrWhiteSpace(type))
      {
        throw new ParameterException(nameof(type), nameof(OnValueChange));
      }

      // Only AttributeProxy instances are examined; any other attribute objects are skipped.
      foreach (AttributeProxy attribute in entity.GetAttributes(string.IsNullOrEmpty(_targetAttribute)
                                                                  ? null
                                                                  : _targetAttribute.YieldThis(), null).OfType<AttributeProxy>())
      {
        if (context.Method.GetSelectionFilter(entity, attribute.AttributeType) is OverviewPageFacetViewSelectionFilter)
        {
          // The value is cleared only when the attribute's filter is an
          // OverviewPageFacetViewSelectionFilter; other attributes keep their values.
          attribute.SetValue(null, null, null);
        }
      }

      // The new value is returned unchanged.
      return inputValue;
    }
  }
}
