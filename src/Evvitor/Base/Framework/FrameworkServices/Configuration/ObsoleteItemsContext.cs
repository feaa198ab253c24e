/*
 * Lists, read-only, the obsolete containers associated with the release-managed diagram or item
 * behind the context proxy, each resolved to its version proxy; dialog proxies are first mapped to
 * their base entity. GetSelection opens an entry in the configured facet view of the parent's
 * facet and falls back to the property grid whenever that view cannot be resolved. IsEmpty
 * evaluates the full list through Get.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;

    /// <summary>
    /// Contains the specialized functionality for a <see cref="ObsoleteItemsContext" />.
    /// </summary>
    public class ObsoleteItemsContext : RelatedContextBase
    {
        /// <inheritdoc />
        public override bool CanAddNew
        {
            get { return false; }
        }


        /// <inheritdoc />
        public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy,
            EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            // With no configured facet view, or when the parent has no facet or the facet type
            // lacks that view, the property grid selection is used instead.
            if (string.IsNullOrWhiteSpace(FacetView))
                return GetPropertyGridSelection(token, proxy, null, entityAdapter);

            // For a dialog parent the base entity supplies both the parent origin key and the
            // facet, so the selection refers to the underlying element rather than the dialog.
            var parentEntity = parentEntityAdapter?.Context.Proxy?.PrimaryEntity;
            var isDialog = parentEntity is IItem && ((IItem)parentEntity).Kind == ItemKind.DialogProxy;
            var parentOriginKey = isDialog ? parentEntity.GetBaseEntities("application/x-attribute.base-key")?.OriginKey : parentEntity?.OriginKey;
            var actionOriginKey = proxy.OriginKey;

            var facet = token.Context.Rules.DetermineFacet(isDialog ? parentEntity.GetBaseEntities("application/x-attribute.base-key") : parentEntity);
            if (facet == null)
                return GetPropertyGridSelection(token, proxy, null, entityAdapter);

            if (!facet.Type.FacetViews.TryGetValue(FacetView, out FacetView facetView))
                return GetPropertyGridSelection(token, proxy, null, entityAdapter);

            // The token is built on the proxy's context, not the incoming token's context.
            return new FacetViewSelection(
                new ContextToken(proxy.Context, token.Role, token.User, facet, facetView,
                    token.CancellationToken), parentOriginKey, actionOriginKey);
        }


        /// <inheritdoc />
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            return Get(token, contextProxy).IsEmpty();
        }


        /// <inheritdoc />
        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            var rcb = token.Context.Behaviours.ReleaseBehaviour;
            var primaryEntity = contextProxy.PrimaryEntity;
            // A dialog proxy is replaced by its base entity; if there is none the result is empty.
            if ((primaryEntity as IItem)?.Kind == ItemKind.DialogProxy)
            {
                primaryEntity = primaryEntity.GetBaseEntities("application/x-attribute.base-key");
            }

            if (primaryEntity == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var diagram = primaryEntity.GetDiagramOfEntity();
            var item = primaryEntity.GetItemOfEntity();
            // Access and Viewer roles never get entries.
            if (token.Role.In(Role.Access, Role.Viewer))
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // The diagram is preferred over the item when it is under release management; if
            // neither is, entity is null and the result is empty.
            var entity = diagram != null && rcb.IsUnderReleaseManagement(diagram)
                    ? (IEntity)diagram
                    : item != null && rcb.IsUnderReleaseManagement(item) ? item : null;

            var maybeObsolete = new HashSet<Tuple<IEntityType, IEntity, string>>();
            // The set is filled by GetAssociatedObsoleteContainers; the result is empty when the
            // call returns true, finds nothing, or the primary entity itself is not under release
            // management. With no entity the call is skipped.
            if (entity == null || rcb.GetAssociatedObsoleteContainers(entity, maybeObsolete, 5) ||
                maybeObsolete.IsEmpty() || !rcb.IsUnderReleaseManagement(primaryEntity))
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // Containers are deduplicated by the primary key of the second tuple element, then
            // each proxy is replaced by its version proxy chosen from the role, and null results
            // are dropped.
            return maybeObsolete.DistinctBy(m => m.Item2.PrimaryKey)
                .Select(m => GetProxy(token, m.Item2))
                .Select(p =>
                    GetVersionProxyOrSelf(p, token,
                        LastVersionStrategy.RelatedDetectFromRole))
                .ExcludeNullValues();
        }

        /// <inheritdoc />
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            return true;
        }
    }
}
