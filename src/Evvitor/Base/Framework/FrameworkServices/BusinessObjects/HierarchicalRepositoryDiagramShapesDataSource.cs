/*
 * Supplies diagram shapes for a repository hierarchy. The given proxy's children become proxies
 * unless they are version entities of a release cycle type that supports versions. A single shape
 * loaded by origin key is replaced by its inferred element container when one exists.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  internal class HierarchicalRepositoryDiagramShapesDataSource : DiagramShapesDataSource
  {
    public HierarchicalRepositoryDiagramShapesDataSource(SettingsBase settings) : base(settings)
    {
    }

    protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
    {
      ValidateToken(token, false);
      // A null proxy yields an empty list, not the root entities.
      return proxy != null ? GetChildEntities(token, proxy, paging).Where(e =>
            {
              ReleaseCycleElementType releaseCycleElementType = token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(e);
              // An entity is kept when it has no release cycle type, when its type does not
              // support versions, or when it is not itself a version entity.
              return releaseCycleElementType == null || !releaseCycleElementType.SupportsVersions || !releaseCycleElementType.IsVersionEntity(e);
            }).Select(entity => ProxyBase.Get(token.Context, entity, null)) : new List<ProxyBase>();
    }

    protected override ProxyBase GetProxyInternal(ContextToken token, string id)
    {
      IEntity entity = StorageUtility.LoadByOriginKey<IEntity>(Context.Storage, id);
      if (entity == null)
        return null;
      ProxyBase proxyBase = ProxyBase.Get(token.Context, entity);
      // Falls back to the loaded entity's own proxy when no container can be inferred.
      return InferElementContainerFromProxy(token, proxyBase) ?? proxyBase;
    }
  }
}
