/*
 * Callback that receives a newly created variant proxy and the proxy it came from.
 */
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Events
{
  public interface IVariantCreated
  {
    void OnVariantCreated(ProxyBase proxy, ProxyBase createdFrom);
  }
}
