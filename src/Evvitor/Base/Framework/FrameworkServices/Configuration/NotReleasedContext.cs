/*
 * Lists, read-only, the associated containers of a release-managed diagram or item that have no
 * released version, and chooses the facet view that shows them. GetInternal and GetSelection both
 * swap a dialog proxy for the base entity held under the base-key attribute before working on it.
 * IsEmpty tests whatever Get returns.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using Evvitor.Base.Framework.BusinessObjects;
  using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
  using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
  using Evvitor.Base.Framework.Method;
  using Evvitor.Base.Framework.Services;
  using Evvitor.Base.Framework.Storage;

  using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
  using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageBaseEntityUtility;
  using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
  using static Evvitor.LinqUtility;

  using Role = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role;

  public class NotReleasedContext : RelatedContextBase {
    public override Boolean CanAddNew {
      get { return false; }
    }

    public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter) {
      // With no facet view name configured, the property grid is shown; the same fallback applies
      // below when no facet or no matching view is found.
      if (String.IsNullOrWhiteSpace(FacetView)) {
        return GetPropertyGridSelection(token, proxy, null, entityAdapter);
      }

      var context = parentEntityAdapter?.Context.Proxy?.PrimaryEntity;
      var isDialogItem = context is IItem && ((IItem)context).Kind == ItemKind.DialogProxy;
      // A dialog proxy's origin key comes from its base entity; with no parent entity the key
      // stays null.
      var contextItemOriginKey = isDialogItem ? context.GetBaseEntities("application/x-attribute.base-key")?.OriginKey : context?.OriginKey;

      var entityOriginKey = proxy.OriginKey;
      var facet = token.Context.Rules.DetermineFacet(isDialogItem ? context.GetBaseEntities("application/x-attribute.base-key") : context);

      if (facet == null) {
        return GetPropertyGridSelection(token, proxy, null, entityAdapter);
      }

      if (!facet.Type.FacetViews.TryGetValue(FacetView, out var facetView)) {
        return GetPropertyGridSelection(token, proxy, null, entityAdapter);
      }

      // The new token keeps the caller's role, user and cancellation token but takes the proxy's
      // own context together with the facet and view found above.
      return new FacetViewSelection(
        new ContextToken(proxy.Context, token.Role, token.User, facet, facetView, token.CancellationToken),
        contextItemOriginKey,
        entityOriginKey
      );
    }

    public override Boolean IsEmpty(ContextToken token, ProxyBase contextProxy) {
      return Get(token, contextProxy).IsEmpty();
    }

    protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy) {
      var releaseService = token?.Context?.Behaviours?.ReleaseBehaviour;
      if (releaseService == null) {
        return Enumerable.Empty<ProxyBase>();
      }

      var entity = contextProxy?.PrimaryEntity;
      if (entity == null) {
        return Enumerable.Empty<ProxyBase>();
      }

      if (entity as IItem is { Kind: ItemKind.DialogProxy }) {
        entity = entity.GetBaseEntities("application/x-attribute.base-key");
      }

      // The base-entity lookup for a dialog proxy may find nothing, hence this second check.
      if (entity == null) {
        return Enumerable.Empty<ProxyBase>();
      }

      var diagram = entity.GetDiagramOfEntity();
      var item = entity.GetItemOfEntity();

      // Access and Viewer roles never see entries.
      if (token.Role.In(Role.Access, Role.Viewer)) {
        return Enumerable.Empty<ProxyBase>();
      }

      // A release-managed diagram is checked in preference to the item; when neither is managed
      // the result is null and nothing is returned.
      var entityToBeChecked = diagram != null && releaseService.IsUnderReleaseManagement(diagram)
        ? (IEntity)diagram
        : item != null && releaseService.IsUnderReleaseManagement(item)
          ? item
          : null;

      var matches = new HashSet<Tuple<IEntityType, IEntity, String>>();

      // Entries are returned only when the call returns false, it has filled matches, and the
      // entity itself is release-managed.
      if (entityToBeChecked != null && !releaseService.GetAssociatedContainersWithoutReleasedVersions(entityToBeChecked, matches, 5) && matches.Any() && releaseService.IsUnderReleaseManagement(entity)) {
        // Several tuples can name the same container, so duplicates are dropped by primary key;
        // each container then becomes a proxy, is mapped to the version proxy chosen by role, and
        // null results are removed.
        return matches
          .DistinctBy(m => m.Item2.PrimaryKey)
          .Select(m => GetProxy(token, m.Item2))
          .Select(p => GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole))
          .ExcludeNullValues();
      }

      return Enumerable.Empty<ProxyBase>();
    }

    protected override Boolean IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy) {
      return true;
    }
  }
}
