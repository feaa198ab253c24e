/*
 * Lists and resolves release-cycle elements so that, depending on the caller's role and the view,
 * either element containers or their chosen versions are shown. GetProxiesInternal reads container
 * entities from storage at the root of a flat view, or defers to the base listing otherwise. It
 * then swaps hidden containers for their last versions, or for non-expired subjacent versions when
 * attribute filters apply. GetProxyInternal and Insert make the same container-to-version swap for
 * a single id or a newly inserted element. ShowContainer decides whether containers are kept as
 * they are. Insert and GetProxiesInternal return null or an empty sequence when the context has no
 * release behaviour.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ReleaseCycleDataSource : LegacyElementsDataSource
    {
        public ReleaseCycleDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            if (!CanInsert(token, proxy, type)) {
                return null;
            }
            var releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
            if (releaseBehaviour == null) {
                return null;
            }
            // The base insert runs only after both checks pass, and a failed insert yields null.
            var result = base.Insert(token, proxy, type, title);
            if (result == null) {
                return null;
            }
            if (ShowContainer(token)) {
                return result;
            }
            // Roles that see containers get the inserted entity itself. Others get its last
            // version chosen from their role, passed through Select so this data source's own
            // filtering applies, and fall back to the inserted entity when Select returns nothing.
            var versionEntity = releaseBehaviour.GetLastVersionEntity(result.PrimaryEntity, token.Role, token.User, LastVersionStrategy.DetectFromRole);
            var versionProxy = versionEntity == null ? null : ProxyBase.GetOrCreate(token.Context, versionEntity);
            return Select(versionProxy.YieldThis(), token).FirstOrDefault() ?? result;
        }

        /// <summary>
        /// Maps an element to its parent when the parent is an element container, otherwise keeps
        /// the proxy. GetContainerEntities uses this so a paging selection points at the entry that
        /// root listings actually contain.
        /// </summary>
        protected override ProxyBase GetElementContainerProxy(ContextToken token, ProxyBase proxy)
        {
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var result = proxy;
            var parentProxy = GetParentProxy(token, proxy);
            if (parentProxy != null && releaseBehaviour.IsElementContainer(parentProxy.PrimaryEntity)) {
                result = parentProxy;
            }
            return result;
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            var releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }
            // At the root of a flat view, or of a hierarchical view whose structure has no nodes,
            // the list is built from container entities in storage; any other case uses the base
            // listing.
            var entities = proxy is null && (!IsHierarchical || FacetView.Structure is null or { Nodes.Count: 0 })
								? GetContainerEntities(token, paging, sorting, filter).Select(e => ProxyBase.Get(token.Context, e))
                            : base.GetProxiesInternal(token, proxy, paging, sorting, filter);

            var proxies = entities;
            // Unless containers are shown, containers are split off here. Entries are deduplicated
            // by Id first, so the dictionary below never meets a duplicate key.
            var versionProxies = proxies.Where(p => ShowContainer(token) || !releaseBehaviour.IsContainer(p.PrimaryEntity)).DistinctBy(p => p.Id);

            var resultDictionary = versionProxies.ToDictionary(p => p.Id, p => p);

            var attributeFilters = GetAttributeFilters(token, filter);

            var omitMoreRecentVersion = attributeFilters?.AllKeys.IsNotEmpty() == true;
            // Everything not kept above, which is empty when ShowContainer is true. Example: for
            // [container C, element E] with containers hidden, versionProxies is [E] and
            // newProxies is [C].
            var newProxies = proxies.Where(p => !resultDictionary.ContainsKey(p.Id));

            // With attribute filters, each hidden container is replaced by its subjacent versions,
            // gathered once per Id, run through Select and kept only when not expired. Kept
            // entries that also appear there, or are expired, are dropped before the union.
            if(omitMoreRecentVersion)
            {
                var subjacentProxiesToCheckForStatus = new SortedDictionary<string, ProxyBase>();
                foreach (var newProxy in newProxies)
                {
                    var subjacentEntities = releaseBehaviour.GetSubjacentVersionEntities(newProxy.PrimaryEntity);
                    foreach (var subjacentEntity in subjacentEntities)
                    {
                        var proxy2 = ProxyBase.Get(token.Context, subjacentEntity);
                        if (!subjacentProxiesToCheckForStatus.ContainsKey(proxy2.Id))
                        {
                            subjacentProxiesToCheckForStatus[proxy2.Id] = proxy2;
                        }
                    }
                }

                var filteredProxies = Select(subjacentProxiesToCheckForStatus.Values, token).ExcludeNullValues().Where(p => !releaseBehaviour.IsInStateExpired(p.PrimaryEntity));

                versionProxies = versionProxies.ExcludeNullValues().Where(p => !filteredProxies.Contains(p) && !releaseBehaviour.IsInStateExpired(p.PrimaryEntity));

                return versionProxies.Union(filteredProxies).Distinct();
            }

            // Without filters, each hidden container becomes its last version for the caller's
            // role; containers with no such version yield null, which is removed after the union.
            // In the example above the result is E plus C's last version.
            var versions = newProxies.Select(p =>
			{
				var lastVersionEntity = releaseBehaviour.GetLastVersionEntity(p.PrimaryEntity, token.Role, token.User, LastVersionStrategy.DetectFromRole);

				return lastVersionEntity != null ? ProxyBase.Get(token.Context, lastVersionEntity) : null;
			});
			return versionProxies.Union(versions).ExcludeNullValues().Distinct();
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            var result = base.GetProxyInternal(token, id);
            var releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;

            // Missing results, a missing release behaviour, roles that see containers, and entries
            // that are neither element nor version containers keep the base result, still subject
            // to the containment check.
            if (result is null || releaseBehaviour is null || ShowContainer(token) || 
                !releaseBehaviour.IsElementContainer(result.PrimaryEntity) && !releaseBehaviour.IsVersionContainer(result.PrimaryEntity))
            {
                return IsContainedInThis(token, result)
                    ? result
                    : null;
            }

            // Structure-building shapes take the default last version and others the released one.
            // If that finds nothing, the role-derived version and then a released, in-process or
            // expired version are tried in that order.
            var isStructureBuilding = result.DefiningShape != null && ShapeUtility.IsStructureBuilding(result.DefiningShape, null, false);
            var strategy = isStructureBuilding ? LastVersionStrategy.Default : LastVersionStrategy.Released;

            var lastVersionEntity = releaseBehaviour.GetLastVersionEntity(result.PrimaryEntity, token.Role, token.User, strategy)
                ?? releaseBehaviour.GetLastVersionEntity(result.PrimaryEntity, token.Role, token.User, LastVersionStrategy.DetectFromRole)
                ?? releaseBehaviour.GetReleasedOrInProcessOrExpiredVersionEntity(token, result.PrimaryEntity);

            var actualResult = lastVersionEntity != null ? ProxyBase.Get(token.Context, lastVersionEntity) : null;

            if (actualResult is not null)
            {
                // The version proxy takes the container's defining shape for both shape
                // properties, so it is presented with the shape of the entry it was reached
                // through.
                actualResult.HierarchicalShape = result.DefiningShape;
                actualResult.DefiningShape = result.DefiningShape;
            }
            
            return IsContainedInThis(token, actualResult)
                ? actualResult
                : null;
        }

        protected virtual bool ShowContainer(ContextToken token)
        {
            // Containers are shown only when the role is neither Access nor Viewer and the token's
            // facet view data source is hierarchical.
            return !token.Role.In(Role.Access, Role.Viewer)
                && token.FacetView.DataSource.IsHierarchical;
        }

        private IEnumerable<IEntity> GetContainerEntities(ContextToken token, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter)
        {
			// In a hierarchical view with ordered relations, the listed types are the parent types
			// of relations whose parent never occurs as a child in another relation, i.e. the top
			// of the hierarchy; otherwise the view's element types are used.
			var isHierarchical = FacetView.IsHierarchical && FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty();

			var elementTypes = isHierarchical
				? FacetView.FacetType.OrderedHierarchicalElementRelationTypes
				.Where(r => !FacetView.FacetType.OrderedHierarchicalElementRelationTypes.Any(c => c.ChildPrimaryType == r.ParentPrimaryType))
				.Select(e => Facet.Type.ElementTypesByPrimaryType[e.ParentPrimaryType])
				: FacetView.GetElementTypes();

			var rcb = token.Context.Behaviours.ReleaseBehaviour;
			// A type stays only when it has no element container type or is that container type
			// itself, so element types that sit inside a container are left out.
			var ets = elementTypes.Select(et => new { et, rcet = rcb.GetReleaseCycleElementType(et.PrimaryMapping.EntityTypeString)  })
				.Where(o => o.rcet?.HasElementContainerType != true || o.rcet.ElementContainerType == o.et.PrimaryMapping.EntityTypeString)
				.Select(o => o.et);

			var entityTypes = ets.Select(t => t.PrimaryMapping.EntityTypeString).ToList();

			// A selected entity is replaced by its element container, so paging targets an entry
			// this query can actually return.
			if (paging?.SelectedEntity != null)
			{
				paging.SelectedEntity = GetElementContainerProxy(token, ProxyBase.Get(token.Context, paging.SelectedEntity))
					?.PrimaryEntity;
			}

			var storage = token.Context.Storage;
			// Caller sorting wins; with none, the view's own order applies.
			var args = sorting.IsNotEmpty() ? sorting : FacetView.OrderBy;

			// Only items and diagrams of element-container or OBJ kind that the caller may open
			// are returned.
			return storage.FindEntities(
				args,
				typeStringFilter: entityTypes,
				entityTypeFilter: typeof(IItem).Yield(typeof(IDiagram)),
				attributeFilter: GetAttributeFilters(token, filter),
				paging: paging,
				itemKindFilter: [ ItemKind.ElementContainer, ItemKind.OBJ ], contextToken: token, permissionType: PermissionType.OpenElement);
		}
    }
}
