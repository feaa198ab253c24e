/*
 * Returns data for a proxy and facet view selection, wrapped in an operation result.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
  public interface IWidgetProvider
  {
    FrameworkServices.Configuration.OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection);
  }
}
