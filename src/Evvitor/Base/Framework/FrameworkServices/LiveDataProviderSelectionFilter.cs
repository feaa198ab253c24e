/*
 * Supplies the selectable values for a live-data provider attribute. It replaces the incoming
 * selection with the providers reported by the live data service, keyed by provider id, with the
 * provider name as the display value.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.OperationsService.Models;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.MethodHelper;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class LiveDataProviderSelectionFilter : IAttributeSelectionFilter
  {
    private const string LIVE_DATA_SERVICE_PRODUCT_ID = "service-livedata";
    private readonly IContextService _contextService;

    public LiveDataProviderSelectionFilter()
    {
      _contextService = ServiceLocator.Current.GetService<IContextService>();
    }

    public bool IsNullable => false;

    public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
    {
      // The base dictionary is returned unchanged; only FilterSelection alters the choices.
      return baseDictionary;
    }

    /// <summary>
    /// baseSelection is ignored. The result is empty when there is no current context, no live data
    /// service is registered, or the connected server products lack the live-data product id.
    /// </summary>
    public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
    {
      var availableProviders = new Dictionary<string, string>();
      var context = _contextService?.Current;
      if (context == null)
      {
        return Enumerable.Empty<ISelectableValue>();
      }

      var liveDataService = ServiceLocator.Current.GetService<ILiveDataService>();
      if (liveDataService == null || !context.Configuration.ConnectedServerProducts.Contains(LIVE_DATA_SERVICE_PRODUCT_ID))
      {
        return Enumerable.Empty<ISelectableValue>();
      }

      IEnumerable<ProductInstanceDto> liveDataProviders = liveDataService.GetLiveDataProviders(context);

      foreach (var liveDataProvider in liveDataProviders)
      {
        // Dictionary.Add throws an ArgumentException if two providers share the same Id.
        availableProviders.Add(liveDataProvider.Id, liveDataProvider.Name);
      }

      return availableProviders
        .AsSelectable(x => x.Key, x => x.Value);
    }
  }
}
