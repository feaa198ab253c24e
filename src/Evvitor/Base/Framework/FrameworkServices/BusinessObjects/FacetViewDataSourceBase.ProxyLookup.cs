using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Provides data for items.
    /// </summary>
    public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
    {
        /// <summary>
        /// Gets the selectable types.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>The result.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public virtual IEnumerable<IType> GetSelectableTypes(ContextToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            // An empty SelectableTypes falls back to every ordered element type of the facet type;
            // otherwise each configured key must exist in ElementTypesByPrimaryType or the
            // dictionary lookup throws KeyNotFoundException.
            return token.FacetView.SelectableTypes.IsEmpty()
                ? token.Facet.Type.OrderedElementTypes
                    .GetValid(token)
                : token.FacetView.SelectableTypes
                    .Select(t => token.Facet.Type.ElementTypesByPrimaryType[t.Key])
                    .GetValid(token);
        }

        /// <summary>
        /// Gets the parent element. Type is <see cref="IEntity"/>.
        /// </summary>
        /// <param name="token">Indicates whether an entity has execute permissions for an object.</param>
        /// <param name="proxy">A proxy.</param>
        /// <exception cref="System.ArgumentNullException">proxy is null.</exception>
        public IEntity GetParentEntity(ContextToken token, ProxyBase proxy)
        {
            ValidateToken(token, false, false);

            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), nameof(GetParentEntity));
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var hierarchyName = GetHierarchyName(token);

            // Relation types are tried in their configured order and the first non-null parent
            // wins, so reordering OrderedHierarchicalElementRelationTypes can change which parent
            // is shown. The Select is lazy, so later relations are never evaluated once a parent
            // is found.
            return FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                .Select(r =>
                    {
                        // Each branch returns null instead of throwing when the proxy does not fit
                        // the relation, so the next relation type gets its chance.
                        switch (r.PrimaryMapping.Type)
                        {
                            case RelationMappingType.ContainerToItemConnection:
                                {
                                    var container = proxy.GetMappedItem();
                                    if (container == null)
                                    {
                                        return null;
                                    }

                                    if (proxy.PrimaryEntity.Type != r.ChildPrimaryType)
                                    {
                                        return null;
                                    }

                                    var option = token.Context.Storage.GetParentEntity(container, hierarchyName);
                                    if (option == null)
                                    {
                                        return null;
                                    }

                                    // The stored parent is an option entity; it is resolved to its
                                    // last version before the type check, because the relation's
                                    // ParentPrimaryType is compared against the version and not
                                    // the option.
                                    var parentItemEntity = releaseBehaviour.GetLastVersionEntity(option, token, LastVersionStrategy.DetectFromRole);
                                    if (parentItemEntity?.Type != r.ParentPrimaryType)
                                    {
                                        return null;
                                    }

                                    return parentItemEntity;
                                }
                            case RelationMappingType.ItemToContainerConnection:
                                {
                                    var version = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
                                    if (version == null)
                                    {
                                        return null;
                                    }

                                    // The container found for the proxy only counts when its type
                                    // matches the element container type of the release cycle for
                                    // the child type; a null cycle type makes the comparison fail
                                    // and the relation is skipped.
                                    var type = releaseBehaviour.GetReleaseCycleElementType(r.ChildPrimaryType);
                                    if (version.Type != type?.ElementContainerType)
                                    {
                                        return null;
                                    }

                                    // Unlike the container-to-item branch, the parent found here
                                    // is returned as stored, with no last-version lookup.
                                    var parentItemEntity = token.Context.Storage.GetParentEntity(version, hierarchyName);
                                    if (parentItemEntity?.Type != r.ParentPrimaryType)
                                    {
                                        return null;
                                    }

                                    return parentItemEntity;
                                }
                            case RelationMappingType.ContainerToContainerConnection:
                                {
                                    var container = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
                                    if (container == null)
                                    {
                                        return null;
                                    }

                                    var type = releaseBehaviour.GetReleaseCycleElementType(r.ChildPrimaryType);
                                    if (container.Type != type?.ElementContainerType)
                                    {
                                        return null;
                                    }

                                    var option = token.Context.Storage.GetParentEntity(container, hierarchyName);
                                    if (option == null)
                                    {
                                        return null;
                                    }

                                    var version = releaseBehaviour.GetLastVersionEntity(option, token, LastVersionStrategy.DetectFromRole);
                                    if (version?.Type != r.ParentPrimaryType)
                                    {
                                        return null;
                                    }

                                    return version;
                                }
                            case RelationMappingType.Item:
                                {
                                    var parent = proxy.GetMappedItem();
                                    if (parent == null)
                                    {
                                        return null;
                                    }

                                    if (proxy.PrimaryEntity.Type != r.ChildPrimaryType)
                                    {
                                        return null;
                                    }

                                    var option = token.Context.Storage.GetParentEntity(parent, hierarchyName);
                                    if (option?.Type != r.ParentPrimaryType)
                                    {
                                        return null;
                                    }

                                    return option;
                                }

                            case RelationMappingType.Shape:
                                {
                                    // A hierarchical shape already on the proxy takes precedence;
                                    // only without one are the mapped item's shapes searched for a
                                    // diagram of the parent type.
                                    return r.ChildPrimaryType != proxy.PrimaryEntity.Type
                                        ? null
                                        : proxy.HierarchicalShape?.Diagram
                                        ?? proxy.GetMappedItem()?.GetShapes(r.RelationMapping.EntityTypeString)
                                            .FirstOrDefault(s => r.ParentPrimaryType == s.Diagram.Type)?.Diagram;
                                }

                            case RelationMappingType.ContainerShape:
                                {
                                    var version = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
                                    if (version == null)
                                    {
                                        return null;
                                    }

                                    var option = token.Context.Storage.GetParentEntity(version, hierarchyName);
                                    if (!(option is IDiagram parent))
                                    {
                                        return null;
                                    }

                                    // Several shapes can lie on the same diagram, so diagrams are
                                    // made distinct by primary key before SingleOrDefault; without
                                    // DistinctBy a second shape would make SingleOrDefault throw.
                                    return version
                                        .GetShapes()
                                        .Where(s => s.Diagram == parent)
                                        .Select(shape => shape.Diagram)
                                        .DistinctBy(y => y.PrimaryKey)
                                        .SingleOrDefault();
                                }

                            case RelationMappingType.Link:
                                {
                                    if (r.ChildPrimaryType != proxy.PrimaryEntity.Type)
                                    {
                                        return null;
                                    }

                                    // Items expose GetLinkedDiagrams and diagrams GetLinkedItems, so the
                                    // call is picked by runtime type; any other primary entity has
                                    // no link parent.
                                    Func<IEnumerable<IEntity>> linkedItemFunc = null;

                                    if (proxy.PrimaryEntity is IItem item)
                                    {
                                        linkedItemFunc = () => item.GetLinkedDiagrams();
                                    }
                                    else if (proxy.PrimaryEntity is IDiagram diagram)
                                    {
                                        linkedItemFunc = () => diagram.GetLinkedItems();
                                    }
                                    else
                                    {
                                        return null;
                                    }

                                    var parentItem = linkedItemFunc().FirstOrDefault(e =>
                                        CompareElementTypesByTypeString(e.Type, r.ParentPrimaryType));

                                    if (parentItem != null)
                                    {
                                        return parentItem;
                                    }

                                    // Falling out of the switch reaches the shared return null
                                    // below.
                                    break;
                                }

                            case RelationMappingType.Attribute:
                                {
                                    if (r.ChildPrimaryType != proxy.PrimaryEntity.Type)
                                    {
                                        return null;
                                    }

                                    // The attribute holds the parent's origin key as a string; a
                                    // non-string value becomes null through the as cast.
                                    var parentItemId =
                                        proxy.GetAttributeValue(r.PrimaryMapping.EntityTypeString,
                                            CultureInfo.InvariantCulture) as string;
                                    IEntity parentItem =
                                        StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, parentItemId);

                                    if (parentItem != null &&
                                        CompareElementTypesByTypeString(parentItem.Type, r.ParentPrimaryType))
                                    {
                                        return parentItem;
                                    }

                                    break;
                                }
                        }

                        // Reached by unknown mapping types and by link or attribute relations that
                        // found no matching parent.
                        return null;
                    })
                .FirstOrDefault(parentItem => parentItem != null);
        }

        /// <summary>
        /// Gets the parent proxy.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>The result.</returns>
        public ProxyBase GetParentProxy(ContextToken token, ProxyBase proxy)
        {
            // Select is applied to the raw parent so the parent proxy passes the same processing
            // as proxies returned by GetProxies.
            return Select(GetParentProxyInternal(token, proxy), token);
        }

        /// <summary>
        /// Gets the name and value pairs which are personalizable for this group.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="groupKey">The group key.</param>
        /// <returns>The result.</returns>
        public IDictionary<string, IPersonalizable> GetPersonizableProperties(ContextToken token, string groupKey)
        {
            // ToDictionary throws ArgumentException if two personalizable properties share a
            // PersonalizationKey.
            return GetProperties(token, groupKey)
                .Select(p => p.GroupItem)
                .OfType<IPersonalizable>()
                .Where(p => p.IsPersonizable)
                .ToDictionary(p => p.PersonalizationKey);
        }

        /// <summary>
        /// Gets the properties of the view.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>The result.</returns>
        public IEnumerable<FacetViewProperty> GetProperties(ContextToken token)
        {
            foreach (FacetViewGroup group in GetGroups(token))
            {
                foreach (FacetViewProperty property in group.Properties)
                {
                    // Properties are yielded lazily, so IsValidProperty runs only as the caller
                    // enumerates.
                    if (IsValidProperty(token, property))
                    {
                        yield return property;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the properties of a group.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="groupKey">The key of the group.</param>
        /// <returns>The result.</returns>
        public virtual IEnumerable<FacetViewProperty> GetProperties(ContextToken token, string groupKey)
        {
            // With a group key only the tag filter is applied, not IsValidProperty, so the two
            // branches can return different sets for the same properties.
            return string.IsNullOrWhiteSpace(groupKey)
                ? GetProperties(token)
                : GetGroup(groupKey).Properties
                    .Where(p => UserUtility.IsValidByTags(p.GroupItem, token.Filters));
        }

        /// <summary>
        /// Gets property by key.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="key">The key of the property.</param>
        /// <returns>The result.</returns>
        public FacetViewProperty GetProperty(ContextToken token, string key)
        {
            if (token == null)
            {
                throw new ParameterException(nameof(token), nameof(GetProperty));
            }

            if (string.IsNullOrEmpty(key))
            {
                throw new ParameterException(nameof(key), nameof(GetProperty));
            }

            // Keys are matched case-insensitively and the first match across all groups wins, so a
            // key repeated in a later group is never returned.
            return GetGroups(token)
                .SelectMany(g => g.Properties)
                .FirstOrDefault(p =>
                    UserUtility.IsValidByTags(p.GroupItem, token.Filters)
                    && StringComparer.OrdinalIgnoreCase.Equals(key, p.GroupItem.Key));
        }

        /// <summary>
        /// Gets the proxies of the given proxy.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy to show children.</param>
        /// <returns>The children.</returns>
        public IEnumerable<ProxyBase> GetProxies(ContextToken token, ProxyBase proxy = null)
        {
            // Distinct removes repeated proxies that several relations can yield; the
            // null-conditional passes a null result on to Select unchanged.
            return Select(GetProxiesInternal(token, proxy, null, null, null)?.Distinct(), token);
        }

        /// <summary>
        /// Gets the sorted and paged proxies of the given proxy.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy to show children.</param>
        /// <param name="paging">The current paging of the proxies.</param>
        /// <returns>The paged and sorted children.</returns>
        public IEnumerable<ProxyBase> GetProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            return Select(GetProxiesInternal(token, proxy, paging, null, null)?.Distinct(), token);
        }

        /// <summary>
        /// Gets the sorted and paged proxies of the given proxy, including sorting and filters.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy to show children.</param>
        /// <param name="paging">The current paging of the proxies.</param>
        /// <param name="sorting">The requested sorting.</param>
        /// <param name="filter">The filter criteria.</param>
        /// <param name="lastVersionStrategy">The strategy to get the last version.</param>
        /// <returns>The paged and sorted children.</returns>
        public IEnumerable<ProxyBase> GetProxies(
            ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            return Select(GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy)?.Distinct(), token);
        }

        /// <summary>
        /// Gets the sorted and paged proxies of the given proxy, including sorting and filters.
        /// The real last versions of all child items are extracted.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy to show children.</param>
        /// <param name="paging">The current paging of the proxies.</param>
        /// <param name="sorting">The requested sorting.</param>
        /// <returns>The paged and sorted children.</returns>
        public IEnumerable<ProxyBase> GetProxies(
            ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting)
        {
            // No filter is applied here; the last version is always detected from the role.
            return GetProxies(token, proxy, paging, sorting, null, LastVersionStrategy.DetectFromRole);
        }

        /// <summary>
        /// Gets the proxies lying on the root paths of the given proxies.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxies">The proxies.</param>
        /// <returns>The result.</returns>
        public virtual IEnumerable<ProxyBase> GetProxiesOfRootPaths(ContextToken token, IEnumerable<ProxyBase> proxies)
        {
            ValidateToken(token, false, false);

            // Keyed by proxy id so proxies shared by several root paths are returned once.
            var collected = new Dictionary<string, ProxyBase>();
            foreach (var proxy in proxies)
            {
                CollectProxiesOfRootPath(token, proxy, collected);
            }

            return collected.Values;
        }

        /// <summary>
        /// Gets the root level of the data source. The proxies are sorted and paged.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The result proxy.</param>
        /// <param name="paging">The current paging of the proxies.</param>
        /// <returns>The sorted and paged proxies of the root level of the data source.</returns>
        public virtual IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy = null, Paging paging = null)
        {
            return GetProxies(token, null, paging);
        }

        /// <summary>
        /// Gets the root level of the data source. The proxies are sorted and paged.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The result proxy.</param>
        /// <param name="paging">The current paging of the proxies.</param>
        /// <param name="sorting">The requested sorting.</param>
        /// <param name="filter">The filter criteria.</param>
        /// <returns>The sorted and paged proxies of the root level of the data source.</returns>
        public virtual IEnumerable<ProxyBase> GetRootProxies(
            ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter)
        {
            // Sorting given by the caller wins; with only a filter the view's own OrderBy is used,
            // and with neither the unsorted, unfiltered root overload runs.
            return sorting.IsNotEmpty()
                ? GetProxies(token, null, paging, sorting, filter)
                : filter != null
                    ? GetProxies(token, null, paging, token.FacetView.OrderBy, filter)
                    : GetRootProxies(token, proxy, paging);
        }

        /// <summary>
        /// Gets an proxy with a id.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="id">The id of the element. If it is null, then the fallback proxy is returned.</param>
        /// <returns>The result</returns>
        public ProxyBase GetProxy(ContextToken token, string id)
        {
            // An invalid token yields null here rather than an exception, unlike the other
            // lookups.
            if (!TryValidateToken(token, false, false))
            {
                return null;
            }

            // When the view is backed by another data source, the lookup is delegated so the proxy
            // comes from the view's own source.
            if (!Equals(token.FacetView.DataSource))
            {
                return token.FacetView.DataSource.GetProxy(token, id);
            }

            return id == null
                ? GetFallbackProxy(token)
                : Filter(Select(GetProxyInternal(token, id), token), token);
        }

        /// <summary>
        /// Gets an proxy from a selection.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <returns>The result.</returns>
        /// <exception cref="ArgumentNullException">selection is null.</exception>
        public ProxyBase GetProxy(FacetViewSelection selection)
        {
            if (selection == null)
            {
                throw new ParameterException(nameof(selection), nameof(GetProxy));
            }

            ValidateToken(selection.Token, false, false);

            // Keys are tried in order selection, version, context; the first that is not blank is
            // used, and if all are blank the fallback proxy is returned.
            var id = selection.SelectionKey;
            if (string.IsNullOrWhiteSpace(id))
            {
                id = selection.VersionKey;
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                id = selection.ContextKey;
            }

            return GetProxy(selection.Token, id);
        }

        /// <summary>
        /// Gets the root path from a given proxy to the root proxies.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>The result.</returns>
        public IEnumerable<ProxyBase> GetRootPath(ContextToken token, ProxyBase proxy)
        {
            ValidateToken(token, false, false);

            if (this.IsHierarchical)
            {
                // Tracks visited ids so a cyclic parent chain ends with a warning instead of
                // looping forever.
                var visited = new HashSet<string>();
                var parent = proxy;
                while (parent != null)
                {
                    if (visited.Contains(parent.Id))
                    {
                        LoggingUtility.LogWarning(
                            token.Context.EventLog,
                            0,
                            "Infinite Loop in GetRootPath() at proxy {ParentId} (started from {Id}).",
                            parent.Id,
                            proxy.Id);
                        yield break;
                    }

                    visited.Add(parent.Id);
                    // The path starts with the given proxy itself and walks upward, so the root
                    // comes last.
                    yield return parent;
                    parent = GetParentProxy(token, parent);
                }
            }
            else
            {
                // A flat source has no parents, so the path is just the proxy.
                yield return proxy;
            }
        }

        /// <summary>
        /// Gets the selection of a proxy.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>The selection.</returns>
        public virtual FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy)
        {
            return new FacetViewSelection(token, proxy.Id, null, null, null, null, null);
        }

        /// <summary>
        /// Gets the selected type color of a proxy.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>The color.</returns>
        public string GetTypeColor(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                throw new ParameterException(nameof(token), nameof(GetTypeColor));
            }

            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), nameof(GetTypeColor));
            }

            // The element type colour is the default; a release cycle colour replaces it only when
            // one is set.
            var color = proxy.ElementType?.TypeColor ?? string.Empty;

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return color;
            }

            var type = releaseBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
            if (type == null)
            {
                return color;
            }

            // Masters use the master colour and versions the cycle colour; other entities of the
            // cycle keep the element type colour.
            if (releaseBehaviour.IsMaster(proxy.PrimaryEntity))
            {
                return type.MasterTypeColor ?? color;
            }

            return type.IsVersionEntity(proxy.PrimaryEntity)
                ? type.TypeColor ?? color
                : color;
        }

        /// <summary>
        /// Gets the values of the requested group.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="groupKey">The key of the group.</param>
        /// <param name="extendedInfo">A flag for requesting extennded info in comparison to alle values.</param>
        /// <returns>The result.</returns>
        public virtual IDictionary<string, object> GetValues(
            ContextToken token,
            ProxyBase proxy,
            string groupKey = null,
            bool extendedInfo = false)
        {
            return GetValues(token, null, proxy, groupKey, extendedInfo);
        }

        /// <summary>
        /// Gets the values of the requested group.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <param name="groupKey">The key of the group.</param>
        /// <param name="extendedInfo">A flag for requesting extennded info in comparison to alle values.</param>
        /// <returns>The result.</returns>
        public IDictionary<string, object> GetValues(
            FacetViewSelection selection,
            string groupKey = null,
            bool extendedInfo = false)
        {
            return GetValues(selection?.Token, selection, null, groupKey, extendedInfo);
        }

        /// <summary>
        /// Gets the variants.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <returns>The result.</returns>
        public IEnumerable<ProxyBase> GetVariants(FacetViewSelection selection)
        {
            // An invalid or missing token yields an empty list rather than an exception.
            if (selection?.Token == null || !selection.Token.IsValid)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var proxy = GetProxy(selection);
            if (proxy == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            var item = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
            if (item == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // Version containers whose last version fails the personal filters are left out.
            // Containers without a connected variant map to the master, and DistinctBy keeps the
            // master once.
            return releaseBehaviour.GetVersionContainers(item)
                .Where(v => IsValidByPersonalFilters(releaseBehaviour.GetLastVersionEntity(v, selection.Token, LastVersionStrategy.DetectFromRole), selection.Token))
                .Select(c => VariantMetaData.GetConnectedVariant(selection.Token.Context.Storage, c) ?? VariantMetaData.GetMaster(selection.Token.Context.Storage))
                .DistinctBy(v => v.Id)
                .OrderBy(v => (v.IsMaster ? "###_" : string.Empty) + v.Title)
                .Select(v => ProxyBase.Get(selection.Token.Context, v.Item));
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>The version of the given path.</returns>
        public ProxyBase GetVersion(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                return null;
            }

            if (proxy == null)
            {
                return null;
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return null;
            }

            // The last version is looked up by role and user and then reloaded by origin key
            // through GetProxy, so view delegation and filters apply to it.
            var version = releaseBehaviour.GetLastVersionEntity(proxy.PrimaryEntity, token.Role, token.User, LastVersionStrategy.DetectFromRole, false);
            return version == null
                ? null
                : GetProxy(token, version.OriginKey);
        }
    }
}
