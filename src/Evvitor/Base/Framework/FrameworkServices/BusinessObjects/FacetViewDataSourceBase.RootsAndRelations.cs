/*
 * Loads the root entities of a facet view, inserts new elements, checks whether a proxy belongs to
 * this view and removes parent-child relations. GetRootEntities first picks the element types that
 * start the hierarchy, or all of the view's element types, and narrows them by user validity and
 * content filters. It then either queries release-cycle containers and swaps each one for its last
 * version, or queries every mapped entity type directly. InsertInternal and RemoveChildRelation
 * make their storage changes inside a TransactionScope, and every early return in them happens
 * before Commit is reached. RemoveChildRelation walks the relation mappings in order: the first is
 * treated as primary and the rest as secondary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
    {
        #region methods

        /// <summary>
        /// Returns the top-level entities for the view, paged and sorted, with each version-managed
        /// container replaced by its last version. The sequence is built lazily, so the version
        /// lookup and the null filtering run each time it is enumerated.
        /// </summary>
        protected IEnumerable<IEntity> GetRootEntities(ContextToken token, Paging paging,
            IEnumerable<OrderByAttribute> sorting, ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            #region determine relevant element types relevant for the search

            IEnumerable<ElementType> relevantElementTypes;

            if (this.FacetView.IsHierarchical &&
                this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty())
            {
                // Keeps the relation types whose parent type is never the child of another
                // relation, then maps them to element types. Example: with relations A→B and B→C,
                // only A is kept, because B appears as a child. Two relations that share the root
                // A yield A twice.
                relevantElementTypes = this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.Where(
                    r => !this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.Any(c =>
                        c.ChildPrimaryType == r.ParentPrimaryType)).Select(
                    e => this.Facet.Type.ElementTypesByPrimaryType[e.ParentPrimaryType]);
            }
            else
            {
                // Non-hierarchical views, or hierarchical views with no relation types, use every
                // element type of the view.
                relevantElementTypes = this.FacetView.GetElementTypes();
            }

            if (relevantElementTypes.IsEmpty())
            {
                return Enumerable.Empty<IEntity>();
            }

            #endregion

            #region validate element types

            // Keeps the types valid for the token's user. If there is no content definition, or it
            // has no content filters, every valid type passes; otherwise a type passes only when
            // its key is in ContentFilters.
            relevantElementTypes =
                UserUtility.GetValid(relevantElementTypes, token).Where(t =>
                    this.ContentDefinition == null ||
                    this.ContentDefinition.ContentFilters.IsEmpty() ||
                    this.ContentDefinition.ContentFilters.ContainsKey(t.Key));

            #endregion

            var entityStrings = relevantElementTypes.Select(t => t.PrimaryMapping.EntityTypeString).ToHashSet();
            var releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;

            // The version path is taken only when the view is not hierarchical, at least one type
            // is a version entity under version management, and every primary entity string has a
            // release-cycle element type.
            if (this.IsHierarchical == false &&
                relevantElementTypes.Any(e =>
                    releaseBehaviour.IsVersionEntity(e.PrimaryMapping.EntityTypeString) &&
                    releaseBehaviour.IsUnderVersionManagement(e.PrimaryMapping.EntityTypeString)) &&
                entityStrings.All(t => releaseBehaviour.GetReleaseCycleElementType(t) != null))
            {
                if (entityStrings.IsEmpty())
                {
                    return Enumerable.Empty<IEntity>();
                }

                // The query then targets container types rather than version types, so it returns
                // containers that are mapped to versions below.
                entityStrings = GetAdjustedContainerTypeStrings(token, entityStrings, out var shouldThereBeMoreVersions);

                if (paging?.SelectedEntity != null)
                {
                    // The selected entity used by paging is mapped to its container, so the anchor
                    // is the same kind of entity the query returns.
                    paging.SelectedEntity = releaseBehaviour.GetElementContainer(paging.SelectedEntity);

                    // The anchor is dropped when its container type is not one of the queried
                    // strings. This check only runs when at least one string remains.
                    if (paging.SelectedEntity != null &&
                        !paging.SelectedEntity.Type.In(entityStrings) && entityStrings.Count > 0)
                    {
                        paging.SelectedEntity = null;
                    }

                    // An anchor that is an item but neither an element container nor a version
                    // container is also dropped.
                    if (paging.SelectedEntity is IItem selectedItem &&
                        !selectedItem.Kind.In(StorageUtility.Yield(ItemKind.ElementContainer, ItemKind.VersionContainer)))
                    {
                        paging.SelectedEntity = null;
                    }
                }

                // Resolves each container type string through the method's type table, then
                // derives the entity types and item kinds that FindEntities filters on.
                var entityTypes = entityStrings.Select(x => this.Context.Method.EntityTypesByTypeString[x]);
                var types = entityTypes.Select(MethodHelper.GetEntityType).ToHashSet();

                // Only item types contribute a kind. Non-item types add nothing to the set.
                var kinds = entityTypes.OfType<IItemType>().Select(x => x.DefaultKind).ToHashSet();

                // Explicit sorting wins over the view's OrderBy. This path passes no culture and a
                // limit of -1, whereas the non-versioned path passes the data culture and the
                // content limit.
                var result = FindEntities(token,
                    sorting.IsNotEmpty() ? sorting : FacetView.OrderBy,
                    types, entityStrings, GetAttributeFilters(token, filter),
                    null, paging, -1, kinds, lastVersionStrategy, RequiredGetRootEntitiesPermission);

                // Each container is swapped for its last version as seen by the token's role, user
                // and strategy. Containers without versions are logged and become null, and
                // ExcludeNullValues then removes them. Results that are not containers pass
                // through unchanged.
                return result.Select(c =>
                    {
                        if (releaseBehaviour.IsElementContainer(c))
                        {
                            var lastVersion = releaseBehaviour.GetLastVersionEntity(c, token.Role, token.User, lastVersionStrategy);

                            if (lastVersion == null)
                            {
                                LoggingUtility.LogWarning(EventLog, 0,
                                    "Elementcontainer {OriginKey} / {Type} has no versions! Data inconsistency!", c.OriginKey, c.Type);
                            }

                            return lastVersion;
                        }

                        return c;
                    }
                ).ExcludeNullValues();
            }
            else
            {
                #region determine entity types relevant

                // Unlike the versioned path, this collects every mapped entity type of each
                // element type, not just the primary mapping.
                var entityTypes = relevantElementTypes
                    .SelectMany(item => item.OrderedMappings)
                    .Select(m => m.EntityType)
                    .Distinct()
                    .ToHashSet();

                #endregion

                if (entityTypes.IsEmpty())
                {
                    // Tells the caller's paging that no further pages follow, because nothing
                    // could be queried.
                    if (paging != null)
                    {
                        paging.HasProbablyMorePages = false;
                    }

                    return Enumerable.Empty<IEntity>();
                }

                // A missing content definition gives a limit of 0.
                return FindEntities(token,
                    sorting.IsNotEmpty() ? sorting : FacetView.OrderBy, entityTypes, entityStrings,
                    GetAttributeFilters(token, filter), ExternalServices.GetDataCulture(), paging,
                    ContentDefinition?.Limit ?? 0, null, lastVersionStrategy, RequiredGetRootEntitiesPermission);
            }
        }

        /// <summary>
        /// Creates a new element of the named type under proxy, or as a hierarchy root when proxy
        /// is null. Returns null when validation fails, when the rule set finds no element type, or
        /// when linking fails; an empty or blank type throws instead.
        /// </summary>
        protected ProxyBase InsertInternal(ContextToken token, ProxyBase proxy, string type, string title)
        {
            if (!this.CanInsertValidate(token))
            {
                return null;
            }

            if (String.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException("type", "InsertInternal");
            }

            // Maps each element type name to the types allowed beneath it, and the rule set uses
            // this map to choose the element type. Duplicate names make ToDictionary throw. In a
            // hierarchical view, the allowed types are the children of relations whose parent type
            // equals that element type's primary mapped entity type name; otherwise every element
            // type is allowed.
            var typeDictionary = token.Facet.Type.OrderedElementTypes.ToDictionary(t => t.Name,
                tt =>
                {
                    if (!this.IsHierarchical)
                    {
                        return token.Facet.Type.OrderedElementTypes.OfType<IType>();
                    }

                    return this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                        .Where(t => t.ParentPrimaryType == tt?.GetPrimaryMappedEntityType(token.Context).Name)
                        .Select(x => token.Facet.Type.ElementTypesByPrimaryType[x.ChildPrimaryType]).Distinct();
                });

            var elementType = token.Context.RuleSet.GetElementType(type, typeDictionary);

            if (elementType == null)
            {
                return null;
            }

            using (var transaction = new TransactionScope(this.Context.Storage))
            {
                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                // Creates the entities for the chosen release-cycle element type with the given
                // title inside the transaction, so a failed link below returns before Commit.
                var entity = releaseBehaviour.CreateReleaseCycleElementTypeEntities(token.Context, elementType, title);

                if (this.IsHierarchical)
                {
                    if (proxy != null)
                    {
                        // With a parent, the new entity is linked as its child and then given an
                        // ordering attribute relative to the parent.
                        if (!this.AddChildRelation(token, proxy, entity))
                        {
                            return null;
                        }

                        if (entity != null)
                        {
                            EntityHelper.SetOrderingAttribute(token, proxy, entity);
                        }
                    }
                    else
                    {
                        // Without a parent, the entity's container, or the primary entity when it
                        // has none, is placed in the view's hierarchy with a null parent, which
                        // makes it a root.
                        var containerEntity = releaseBehaviour.GetElementContainer(entity.PrimaryEntity) ??
                                              entity.PrimaryEntity;

                        if (containerEntity == null)
                        {
                            return null;
                        }

                        entity.Storage.UpdateHierarchy(null, containerEntity, this.GetHierarchyName(token));
                    }
                }

                // Commit is reached only after every step above has succeeded.
                transaction.Commit();

                return entity;
            }
        }

        protected bool IsContainedInThis(ContextToken token, ProxyBase proxy)
        {
            return this.IsContainedInThis(token, proxy, out _);
        }

        /// <summary>
        /// Reports whether proxy belongs to this view. hasParent is set only when a hierarchical
        /// root path is found and its root is a different proxy.
        /// </summary>
        protected bool IsContainedInThis(ContextToken token, ProxyBase proxy, out bool hasParent)
        {
            hasParent = false;

            // The primary type filter runs before the null check. With filters set and a null
            // proxy, the compared key is null, so the result is false unless a filter has a null
            // key.
            if (token.FacetView.PrimaryTypeFilters.IsNotEmpty() &&
                !token.FacetView.PrimaryTypeFilters.Any(x => x.Key == proxy?.PrimaryEntityType.Key))
            {
                return false;
            }

            // In a non-hierarchical view, any proxy that passes the type filter belongs to it,
            // even a null proxy.
            if (!token.FacetView.DataSource.IsHierarchical)
            {
                return true;
            }

            if (proxy == null)
            {
                return false;
            }

            // The root of proxy's path is resolved with a privileged token derived from token, not
            // with token itself.
            var privilegedContextToken = ContextToken.CreatePrivilegedContextToken(token);

            var rootProxy = this.GetPathRootProxy(privilegedContextToken, proxy);

            if (rootProxy == null)
            {
                return false;
            }

            hasParent = rootProxy != proxy;

            // A structure-node root counts only when the view structure has a RootElementNode with
            // the same primary type name.
            if (rootProxy.IsStructureNode)
            {
                return token.FacetView.Structure.Nodes.OfType<RootElementNode>().Any(n =>
                    n.PrimaryType == rootProxy.PrimaryEntityType.Name);
            }

            // Any other root counts when the proxy itself passes this data source's Filter.
            if (this.Filter(proxy, token) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Default hook that accepts every proxy. Derived data sources can override it to restrict
        /// which proxies are accepted.
        /// </summary>
        protected virtual bool IsValidByAtLeastOneConnection(ProxyBase proxy, ContextToken token, ViewFilter filter)
        {
            return true;
        }

        protected virtual void OnInitialized()
        {
        }

        /// <summary>
        /// Default hook that grants no extra access. Derived data sources can override it to allow
        /// access.
        /// </summary>
        protected virtual bool OverrideCanAccess(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        /// <summary>
        /// Delegates to AddOrRefreshChildRelation, passing true for both of its boolean flags and
        /// forwarding forceCreation.
        /// </summary>
        protected bool RefreshChildRelation(ContextToken token, ProxyBase parent, ProxyBase child, out bool created, out bool removed,
            bool tryDeleteSecondaryToExpired = true, bool forceCreation = false)
        {
            return this.AddOrRefreshChildRelation(token, parent, child, out created, out removed, true, true,
                forceCreation: forceCreation);
        }

        /// <summary>
        /// Detaches child from parent and then makes the detached entity a hierarchy root. Returns
        /// false without changes when parent is not child's current parent or no relation type is
        /// found. It also returns false when the primary mapping cannot be removed; that return
        /// happens inside the transaction, before Commit.
        /// </summary>
        protected bool RemoveChildRelation(ContextToken token, ProxyBase parent, ProxyBase child,
            HierarchicalElementRelationType relationType = null, bool executeServiceHooks = false, bool onlySecondary = false)
        {
            if (parent == null)
            {
                throw new ParameterException("parent", "RemoveChildRelation");
            }

            if (child == null)
            {
                throw new ParameterException("child", "RemoveChildRelation");
            }

            // The parent is read through the view's data source, so the removal only proceeds when
            // that source currently reports this parent for child.
            if (token.FacetView.DataSource.GetParentProxy(token, child) != parent)
            {
                return false;
            }

            relationType = relationType ?? this.GetHierarchicalRelationType(parent, child, token);

            if (relationType == null)
            {
                return false;
            }

            // With onlySecondary, the first mapping is skipped, unless it is the only mapping.
            // Example: mappings [Item, Shape] process only Shape, while a single [Item] mapping is
            // still processed.
            var relations = (onlySecondary && relationType.Mappings.Count > 1)
                ? relationType.Mappings.Skip(1)
                : relationType.Mappings;

            var storage = this.Context.Storage;
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var hierarchyName = this.GetHierarchyName(token);

            // Once the first processed mapping is done, this flag becomes true. Later failures
            // then no longer abort the removal, and later mappings no longer change the entity
            // that becomes a root.
            bool isOnlySecondary = onlySecondary;

            // The entity that is moved to the top of the hierarchy after the removal. It stays
            // null when only secondary mappings ran.
            IEntity relevantNextParent = null;

            using (var transaction = new TransactionScope(storage))
            {
                foreach (var relationMapping in relations)
                {
                    switch (relationMapping.Type)
                    {
                        case RelationMappingType.ContainerToItemConnection:
                        {
                            // In a container-to-item mapping, the relation runs from the parent's
                            // element container to the child's mapped item.
                            var parentItem = releaseBehaviour.GetElementContainer(parent.PrimaryEntity);

                            if (!RemoveChildRelationForItemMappedRelation(parentItem, child.GetMappedItem(),
                                    relationType) && !isOnlySecondary)
                            {
                                return false;
                            }

                            if (isOnlySecondary == false)
                            {
                                relevantNextParent = child.PrimaryEntity;
                            }
                        }

                            break;
                        case RelationMappingType.ItemToContainerConnection:
                        {
                            // In an item-to-container mapping, the relation runs from the parent's
                            // mapped item to the child's container, and that container is what
                            // becomes the new root.
                            var parentItem = parent.GetMappedItem();
                            var childItem = releaseBehaviour.GetElementContainer(child.PrimaryEntity);

                            if (!RemoveChildRelationForItemMappedRelation(parentItem, childItem, relationType) &&
                                !isOnlySecondary)
                            {
                                return false;
                            }

                            if (isOnlySecondary == false)
                            {
                                relevantNextParent = childItem;
                            }
                        }

                            break;
                        case RelationMappingType.ContainerToContainerConnection:
                        {
                            // In a container-to-container mapping, both ends are containers, and
                            // the child's container becomes the new root.
                            var parentItem = releaseBehaviour.GetElementContainer(parent.PrimaryEntity);
                            var childItem = releaseBehaviour.GetElementContainer(child.PrimaryEntity);

                            if (!RemoveChildRelationForItemMappedRelation(parentItem, childItem, relationType) &&
                                !isOnlySecondary)
                            {
                                return false;
                            }

                            if (isOnlySecondary == false)
                            {
                                relevantNextParent = childItem;
                            }
                        }

                            break;
                        case RelationMappingType.Item:
                        {
                            var parentItem = parent.GetMappedItem();
                            var childItem = child.GetMappedItem();

                            if (!RemoveChildRelationForItemMappedRelation(parentItem, childItem, relationType) &&
                                !isOnlySecondary)
                            {
                                return false;
                            }

                            if (isOnlySecondary == false)
                            {
                                relevantNextParent = child.PrimaryEntity;
                            }
                        }

                            break;
                        case RelationMappingType.Shape:
                        {
                            // A missing parent diagram or child item is skipped for a secondary
                            // mapping but fails a primary one. The child item falls back to the
                            // item linked from the child's diagram.
                            var parentDiagram = parent.GetMappedDiagram();

                            if (parentDiagram == null)
                            {
                                if (isOnlySecondary)
                                {
                                    continue;
                                }

                                return false;
                            }

                            var childItem = child.GetMappedItem() ??
                                            child.GetMappedDiagram()?.GetLinkedObjectItem();

                            if (childItem == null)
                            {
                                if (isOnlySecondary)
                                {
                                    continue;
                                }

                                return false;
                            }

                            if (isOnlySecondary == false)
                            {
                                relevantNextParent = child.PrimaryEntity;
                            }

                            // Collects every shape in the parent diagram that shows the child
                            // item. Both ToList calls materialize the shapes before any of them is
                            // deleted.
                            var shapesToExclude =
                                from relation in parentDiagram.GetShapes().ToList()
                                where relation.Item == childItem
                                select relation;

                            foreach (var shape in shapesToExclude.ToList())
                            {
                                storage.Delete(shape.PrimaryKey);
                            }
                        }

                            break;
                        case RelationMappingType.ContainerShape:
                            // Container-shape removal is delegated. On success the child's
                            // container, not the child entity itself, becomes the new root.
                            if (!this.RemoveChildRelationForContainerShapeMappedRelation(parent, child, relationType,
                                    relationMapping) && !isOnlySecondary)
                            {
                                return false;
                            }

                            if (isOnlySecondary == false)
                            {
                                relevantNextParent = releaseBehaviour.GetElementContainer(child.PrimaryEntity);
                            }

                            break;
                        case RelationMappingType.Link:
                            // A link is removed only for the item-diagram or diagram-item pairs.
                            // Any other pair changes nothing but is still counted as the first
                            // mapping.
                            if (parent.PrimaryEntity is IItem parentItem1 &&
                                child.PrimaryEntity is IDiagram childDiagram)
                            {
                                if (isOnlySecondary == false)
                                {
                                    relevantNextParent = child.PrimaryEntity;
                                }

                                parentItem1.RemoveLinkedDiagram(childDiagram);
                            }
                            else if (parent.PrimaryEntity is IDiagram parentDiagram &&
                                     child.PrimaryEntity is IItem childItem)
                            {
                                if (isOnlySecondary == false)
                                {
                                    relevantNextParent = child.PrimaryEntity;
                                }

                                parentDiagram.RemoveLinkedItem(childItem);
                            }

                            break;
                        case RelationMappingType.Attribute:
                            if (isOnlySecondary == false)
                            {
                                relevantNextParent = child.PrimaryEntity;
                            }

                            // Clears the attribute named by the mapping's entity type string,
                            // using the invariant culture.
                            child.SetAttributeValue(relationMapping.EntityTypeString, CultureInfo.InvariantCulture,
                                value: null);

                            break;
                    }

                    isOnlySecondary = true;
                }

                // The detached entity is given a null parent in this view's hierarchy, in the same
                // transaction as the removals.
                if (relevantNextParent != null)
                {
                    storage.UpdateHierarchy(null, relevantNextParent, hierarchyName);
                }

                transaction.Commit();
            }

            // Service hooks run only after the commit, with sync set to false, for the child and
            // the parent-changed event.
            if (executeServiceHooks)
            {
                ServiceHookUtility.RunServiceHooks(token.Context, token.User, child, PARENT_CHANGED_SERVICE_HOOK_EVENT,
                    sync: false);
            }

            return true;
        }

        /// <summary>
        /// Runs the single proxy through the sequence overload and returns the first result, or
        /// null when that overload returns nothing.
        /// </summary>
        protected ProxyBase Select(ProxyBase proxy, ContextToken token)
        {
            return this.Select(proxy.YieldThis(), token).FirstOrDefault();
        }

        #endregion
    }
}
