/*
 * Callback that receives a newly created version proxy and the proxy it came from.
 */
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Events
{
  public interface IVersionCreated
  {
    void OnVersionCreated(ProxyBase proxy, ProxyBase createdFrom);
  }
}
