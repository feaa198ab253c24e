/*
 * A facet-view data source that turns storage entities into proxies, lists them as roots, children
 * or structure nodes, and decides which edit operations a token may perform. Remove collects every
 * proxy that would lose its place: the target, its facet children and, for an element container,
 * its versions and version containers. It splits them into deletable and non-deletable sets, then
 * detaches, deletes tasks and deletes entities inside one storage transaction. The Can* overrides
 * chain token validation, facet edit rights, hierarchy read-only checks and the context's release
 * behaviour. FindMappedEntity turns an entity into the version, version container or element
 * container that the facet actually maps, and both proxy lookup and paging selection go through
 * it.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.Caching;
using System.Linq;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Permission decisions branch on IsHierarchical. Hierarchical views key insertable types by
    /// parent element type name, while flat views use a single "ALL" key.
    /// </summary>
    public class LegacyElementsDataSource : FacetViewDataSourceBase
    {
        #region Constructors

        public LegacyElementsDataSource(SettingsBase settings) : base(settings)
        {

        }

        #endregion

        #region Methods

        #region Public Methods

        /// <summary>
        /// Throws ParameterException for a null proxy. Returns false when CanRemove denies the
        /// removal or no release behaviour exists, and true once the transaction commits.
        /// </summary>
        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), nameof(Remove));
            }

            if (!CanRemove(token, proxy))
            {
                return false;
            }

            //determine all orphanable proxies (and their entities)

            var toBeOrphanedProxies = new HashSet<ProxyBase> { proxy };

            // This check runs after CanRemove, so removal returns false here without touching
            // storage even though CanRemoveInternal accepts a context without release behaviour.
            var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                return false;
            }

            // Versions and version containers are gathered only when the removed entity is itself
            // the element container; for any other entity only it and its facet children are orphaned.
            var elementType = releaseCycleBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
            if (elementType != null)
            {
                if (elementType.IsElementContainer(proxy.PrimaryEntity))
                {
                    // Version containers are added only for variant-capable element types, while
                    // versions are added for every element container.
                    if (elementType.SupportsVariants)
                    {
                        // The HashSet drops a proxy that is reached twice, for example as both a
                        // version and a facet child, by ProxyBase equality.
                        toBeOrphanedProxies.UnionWith(
                            releaseCycleBehaviour.GetVersionContainers(proxy.PrimaryEntity)
                                .Select(
                                    e => ProxyBase.Get(token.Context, e)).ToList());
                    }

                    //we must also remove versions of the element, because they are only contained by the container
                    toBeOrphanedProxies.UnionWith(
                        releaseCycleBehaviour.GetVersionEntities(proxy.PrimaryEntity, Role.Editor, token.Context.Storage.GetSystemUser())
                            .Select(
                                e => ProxyBase.Get(token.Context, e)).ToList());
                }
            }

            //we must also remove all child entities, because they are only contained in the facet structure which will be removed
            toBeOrphanedProxies.UnionWith(
                GetChildEntitiesRecursive(token, proxy).Select(
                    e => ProxyBase.Get(token.Context, e)).ToList());

            //determine all deletable proxies (and their entities)
            var deletableProxies = GetDeletableProxies(token, toBeOrphanedProxies).ToList();

            // Detaching, task deletion and entity deletion share this scope, and Commit is reached
            // only when every step before it completed without throwing.
            using (var scope = new TransactionScope(token.Context.Storage))
            {
                //no special child handling is required here, because all child proxies are deleted

                //remove from hierarchy ~not deletable elements

                foreach (var p in toBeOrphanedProxies.Except(deletableProxies))
                {
                    // A non-deletable proxy is left in the hierarchy when its parent cannot be
                    // removed, so that the parent's removal rules stay intact.
                    var parent = GetParentProxy(token, p);
                    if (parent != null && !CanRemove(token, parent))
                    {
                        continue; //skip removals, because parent deletion would be disabled
                    }

                    // Detaching instead of deleting keeps the entity for other proxies that still
                    // reach it.
                    RemoveFromHierarchy(token, p);
                }
                //delete orphaned tasks for the deleted (originally deletable) proxies whose entities should be deleted
                foreach (var p in deletableProxies)
                {
                    // Tasks are deleted per deletable proxy before its entities are deleted in the
                    // same transaction.
                    token.Context.Behaviours.TaskBehaviour.DeleteTasks(p.PrimaryEntity);
                }

                //determine all entities that should be kept (because they can be reached by other proxies)
                var entitiesToKeep = toBeOrphanedProxies.Except(deletableProxies)
                    .SelectMany(p => p.SecondaryEntities.Union(p.PrimaryEntity.YieldThis()));

                // entitiesToKeep is a deferred LINQ query over the primary and secondary entities
                // of the non-deletable proxies. GetEntitiesToDelete receives it so that entities
                // shared with surviving proxies can be excluded, and all remaining entities go to
                // one Delete call.
                token.Context.Storage.Delete(deletableProxies.SelectMany(p => GetEntitiesToDelete(token, p, entitiesToKeep)));

                scope.Commit();
            }

            return true;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Checks run in order: token, null proxy, a privileged-user shortcut that skips every
        /// later check, the base rule, facet edit rights, the parent's read-only collection
        /// context, and finally release behaviour.
        /// </summary>
        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            if (!TryValidateToken(token, true))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (token.User?.IsPrivileged ?? false)
            {
                return true;
            }

            if (!base.CanChangeParentInternal(token, proxy))
            {
                return false;
            }

            if (!Facet.UserCanEdit)
            {
                return false;
            }

            if (IsHierarchical)
            {
                // A hierarchical view needs a parent entity to decide. For example, a parent whose
                // readonly-collection-context attribute is Architect or All returns false, and any
                // other value lets the checks continue.
                var parentEntity = GetParentEntity(token, proxy);
                if (parentEntity == null)
                {
                    return false; // parentEntity required
                }

                var readOnlyCollectionContext =
                    StorageUtility.GetAttributeValue<ReadOnlyCollectionContext>(parentEntity,
                        "application/x-attribute.readonly-collection-context");
                if (readOnlyCollectionContext == ReadOnlyCollectionContext.Architect ||
                    readOnlyCollectionContext == ReadOnlyCollectionContext.All)
                {
                    return false; // parent entity cannot be edited
                }
            }

            // With release behaviour present, element containers and entities with no element
            // container may move. An entity that has an element container but is not one, such as
            // a version, may not.
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null) // no release behaviour, return true
            {
                return true;
            }

            // it is an element container or it is no element at all
            return releaseBehaviour.IsElementContainer(proxy.PrimaryEntity) ||
                   !releaseBehaviour.HasElementContainer(proxy.PrimaryEntity);
        }

        /// <summary>
        /// Decided only by the element type's IsConsolidatable flag, so a proxy without an element
        /// type yields false. No token check is made here.
        /// </summary>
        protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy)
        {
            return proxy.ElementType?.IsConsolidatable ?? false;
        }

        /// <summary>
        /// Copying needs an editing token, facet edit rights and a proxy whose element type exists
        /// and allows copying.
        /// </summary>
        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            if (!TryValidateToken(token, true))
            {
                return false;
            }

            if (!Facet.UserCanEdit)
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (proxy.ElementType == null)
            {
                return false;
            }

            if (!proxy.ElementType.CanCopy)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Here proxy is the parent to insert under, and type optionally names the type to insert.
        /// A null type asks whether any insertion is possible.
        /// </summary>
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            if (!TryValidateToken(token, EditPermissionsRequired(token), false))
            {
                return false;
            }

            // Hierarchical inserts need a parent proxy whose collection is not read-only.
            if (IsHierarchical)
            {
                if (proxy == null || IsReadOnlyCollection(token, proxy))
                {
                    return false; // parentProxy required or ReadOnlyCollection
                }
            }

            // The code below reads this dictionary by the parent's element type name in
            // hierarchical views and by "ALL" otherwise.
            var insertableTypes = GetInsertableStaticTypes(token);

            if (IsHierarchical)
            {
                // Without release behaviour, hierarchical insertion is always refused.
                var releaseCycleBehaviour = Context.Behaviours.ReleaseBehaviour;
                if (releaseCycleBehaviour == null)
                {
                    return false; // synthetic insert is not supported
                }

                // A parent is blocked only when it is both under release management and read-only.
                if (releaseCycleBehaviour.IsUnderReleaseManagement(proxy.PrimaryEntity) &&
                    releaseCycleBehaviour.IsReadOnly(proxy.PrimaryEntity))
                {
                    return false;
                }

                // Example: with insertableTypes["Chapter"] holding a type keyed "Section", a
                // parent of element type "Chapter" accepts type "Section" or null. A parent whose
                // element type has no entry or an empty entry is refused, and a null element type
                // counts as top level and accepts anything.
                var elementType = proxy?.ElementType;
                return
                    !FacetView.IsCreationDisabled &&  // no creation
                    insertableTypes.IsNotEmpty() && // no insert-able types
                    (elementType == null || // top level element
                     (insertableTypes.TryGetValue(elementType.Name, out var _) &&
                      insertableTypes[elementType.Name].IsNotEmpty() && // contained element with insert-able types
                      (type == null || insertableTypes[elementType.Name].Any(t => t.Key == type)))); // specific type given and type is of insert-able type
            }

            //without consider child handling
            if (FacetView.IsCreationDisabled)
            {
                // The flat-view checks start here and do not consider child handling.
                return false;
            }

            if (insertableTypes.IsEmpty())
            {
                return false;
            }

            // A privileged user is accepted as soon as any insertable type exists, before the
            // "ALL" entry is examined.
            if (token.User.IsPrivileged)
            {
                return true;
            }

            if (insertableTypes["ALL"].IsEmpty())
            {
                return false;
            }

            if (!insertableTypes.TryGetValue("ALL", out var types))
            {
                return false;
            }

            if (types.IsEmpty())
            {
                return false;
            }

            if (type == null)
            {
                return true;
            }

            // A requested type is accepted when it is an insertable key itself. Otherwise it is
            // accepted when an insertable key names a facet element type whose Mappings contain
            // that type.
            if (types.Any(t => t.Key == type))
            {
                return true;
            }

            return types.Where(t => Facet.Type.ElementTypes.ContainsKey(t.Key))
                .Select(t => Facet.Type.ElementTypes[t.Key]).Any(e => e.Mappings.ContainsKey(type));
        }

        /// <summary>
        /// Moving is never restricted by this data source.
        /// </summary>
        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            return true;
        }

        /// <summary>
        /// A false result from the base class is final, while null or true lets the local checks
        /// decide. A proxy must be deletable, and release behaviour, when present, must allow some
        /// DeletionMode other than None.
        /// </summary>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            var permitted = base.CanRemoveInternal(token, proxy);
            if (permitted == false)
            {
                return false;
            }

            if (!TryValidateToken(token, EditPermissionsRequired(token), false))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (!proxy.IsDeletable)
            {
                return false;
            }

            var releaseCycleBehaviour = Context.Behaviours.ReleaseBehaviour;
            return releaseCycleBehaviour == null || releaseCycleBehaviour.CanDelete(token, proxy.PrimaryEntity) != ReleaseCycleBehaviourBase.DeletionMode.None;
        }

        /// <summary>
        /// Only the token is validated, with edit permissions required according to
        /// EditPermissionsRequired.
        /// </summary>
        protected override bool CanRemoveValidate(ContextToken token)
        {
            return TryValidateToken(token, EditPermissionsRequired(token), false);
        }

        /// <summary>
        /// When newParentProxy is null, the copy is placed under the source's current parent, taken
        /// from the token's facet view data source. If no hierarchical relation type connects that
        /// parent and the proxy, the method returns null before any transaction starts.
        /// </summary>
        protected override ProxyBase CopyInternal(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
        {
            //will fail if user has no access to copy-entities or the facet -> proxy will also be Null
            ValidateToken(token, editPermissionsRequired: false);

            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), nameof(CopyInternal));
            }

            newParentProxy = newParentProxy ?? token.FacetView?.DataSource?.GetParentProxy(token, proxy);

            var relationType = GetHierarchicalRelationType(newParentProxy, proxy);
            if (relationType == null)
            {
                return null;
            }

            using (var scope = new TransactionScope(Context.Storage))
            {
                ProxyBase copiedProxy;
                // A hierarchical copy takes the whole child subtree through CopyElementComplete. A
                // flat copy clones only the mapped item inside the same storage.
                if (IsHierarchical)
                {
                    //copies recursively all child entities -> works currently only in hierarchical views
                    copiedProxy = proxy.CopyElementComplete(token);
                }
                else
                {
                    var clonedItem = StorageCopyUtility.CopyTo(Context.Storage, Context.Storage, proxy.GetMappedItem(), null);
                    copiedProxy = ProxyBase.GetOrCreate(token.Context, clonedItem);
                }

                // The parent is re-linked only when both a copy and a parent exist, so a root copy
                // keeps no parent.
                if (copiedProxy != null && newParentProxy != null)
                {
                    ChangeParent(token, copiedProxy, newParentProxy);
                }

                scope.Commit();

                return copiedProxy;
            }
        }

        /// <summary>
        /// Builds the set of entity type strings that the facet maps. In hierarchical views with
        /// relation types, these come from the parent and child primary types of those relations;
        /// otherwise they come from the view's element types. Content filters, when present, narrow
        /// the set by element type key.
        /// </summary>
        protected IEntity FindMappedEntity(ContextToken token, IEntity entity)
        {
            if (entity == null) //root entity
            {
                return null;
            }

            var facetElementTypes = FacetView.IsHierarchical && FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty()
                    ? FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                        .SelectMany(r => r.ParentPrimaryType.Yield(r.ChildPrimaryType)).Distinct()
                        .Select(t => Facet.Type.ElementTypesByPrimaryType[t]) //restore elementTypes contained in relation Helper
                    : FacetView.GetElementTypes();

            //check entity mapping of the element types and restore via referenced element types
            var facetMappings = new HashSet<string>(facetElementTypes.GetValid(token, false)
                .Where(t => ContentDefinition == null || ContentDefinition.ContentFilters.IsEmpty() ||
                            ContentDefinition.ContentFilters.ContainsKey(t.Key))
                .Select(t => t.PrimaryMapping.EntityTypeString));

            var entityType = entity.Type;
            // An entity the facet maps directly is returned unchanged. Otherwise release behaviour
            // redirects it, trying the version, then the version container, then the element
            // container. For example, an element container shown in a view that maps versions
            // yields the version for the token's role and user.
            if (facetMappings.Contains(entityType))
            {
                return entity;
            }

            if (token == null)
            {
                return null;
            }

            var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                return null;
            }

            var elementType = releaseCycleBehaviour.GetReleaseCycleElementType(entity);
            if (elementType == null)
            {
                return null;
            }

            if (facetMappings.Contains(elementType.VersionType))
            {
                return releaseCycleBehaviour.GetVersionEntity(entity, token.Role, token.User);
            }

            if (facetMappings.Contains(elementType.VersionContainerType))
            {
                return releaseCycleBehaviour.GetVersionContainer(entity);
            }

            if (facetMappings.Contains(elementType.ElementContainerType))
            {
                return releaseCycleBehaviour.GetElementContainer(entity);
            }

            // A null result means no mapping exists, so callers either keep the original entity or
            // drop the selection.
            return null;
        }

        /// <summary>
        /// An invalid token yields an empty dictionary, which CanInsertInternal reads as no
        /// insertable types.
        /// </summary>
        protected override IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypesInternal(ContextToken token,
            bool editPermissionsRequired, bool creationPermissionsRequired)
        {
            if (!TryValidateToken(token, editPermissionsRequired, false))
            {
                return new Dictionary<string, IEnumerable<IType>>();
            }

            var facetType = FacetView.FacetType;

            Predicate<ElementType> facetPermissionsPredicate = null;

            // With ArchitecturalPermissionsFeature active, architectural types are judged by the
            // NewArchitecturalElement permission and the other types by roles. Without the
            // feature, every type is judged by roles.
            if (token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
            {
                facetPermissionsPredicate = x => !x.IsCreationDisabled &&
                (!x.IsArchitectural && UserUtility.IsValidByRoles(x, token, editPermissionsRequired, creationPermissionsRequired) ||
                x.IsArchitectural && PermissionHelper.IsPermitted(token, null, PermissionType.NewArchitecturalElement));
            }
            else
            {
                facetPermissionsPredicate = x => !x.IsCreationDisabled &&
                                                  UserUtility.IsValidByRoles(x, token, editPermissionsRequired, creationPermissionsRequired);
            }

            // Each ordered element type name maps to the distinct visible child types of
            // role-valid relations that can hang below it. Names must be unique because
            // ToDictionary throws on duplicates, and role validation in GetValid is skipped when
            // the predicate has already applied it.
            if (IsHierarchical)
            {
                //only allowed hierarchical relations
                return
                    facetType.OrderedElementTypes.ToDictionary(t => t.Name,
                        type =>
                            (from t in
                                UserUtility.GetValidByRoles(facetType.OrderedHierarchicalElementRelationTypes, token,
                                    editPermissionsRequired, creationPermissionsRequired)
                             where IsPossibleHierarchicalRelation(token, type, t)
                             select facetType.ElementTypesByPrimaryType[t.ChildPrimaryType]).Where(
                                 x => x.IsVisible && facetPermissionsPredicate(x))
                            .GetValid(token, editPermissionsRequired, creationPermissionsRequired,
                                skipValidByRoles: token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature")).Distinct().OfType<IType>());

            }

            // Under FacetPermissionsFeature, a missing NewElement permission empties the result
            // for flat views.
            if (token.Context.ActivatedFeatures.Contains("FacetPermissionsFeature"))
            {
                if (!PermissionHelper.IsPermitted(token, null, PermissionType.NewElement))
                {
                    return new Dictionary<string, IEnumerable<IType>>();
                }
            }
            var elementTypes = FacetView.GetElementTypes();
            var allowedTypes =
                elementTypes.Where(x => !x.IsCreationDisabled)
                    .GetValid(token, editPermissionsRequired, creationPermissionsRequired, skipValidByRoles: false)
                    .ToList()
                    .OfType<IType>();

            // Flat views have no parent type, so all creatable element types sit under the single
            // "ALL" key.
            return
                //no parent has no type
                "ALL".YieldThis() //all content types
                    .ToDictionary(t => t, type => allowedTypes);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// A null parent entity means the proxy is at the root, and null is returned.
        /// </summary>
        protected override ProxyBase GetParentProxyInternal(ContextToken token, ProxyBase proxy)
        {
            ValidateToken(token); //team member view (i.e. my work items) is invalid because it is not a valid extension

            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), nameof(GetParentProxyInternal));
            }

            var parentEntity = GetParentEntity(token, proxy);
            if (parentEntity == null)
            {
                return null;
            }

            return ProxyBase.Get(token.Context, parentEntity);

        }

        /// <summary>
        /// Returns children when a parent proxy is given. Otherwise a hierarchical view with a
        /// non-empty structure returns its nodes, and anything else falls through to a root query
        /// that uses paging, sorting, filter and version strategy.
        /// </summary>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy,
            Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            ValidateToken(token); //team member view (i.e. my work items) is invalid because it is not a valid extension

            //preserve select entity in the current page
            if (paging is object)
            {
                // The paging selection is replaced by its mapped entity. It is cleared when no
                // such entity exists or when no proxy can be loaded for the entity's origin key.
                var selectedEntity = FindMappedEntity(token, paging.SelectedEntity);
                paging.SelectedEntity = selectedEntity != null && GetProxy(token, selectedEntity.OriginKey) != null ? selectedEntity : null;
            }

            if (proxy != null)
            {
                return GetChildEntities(token, proxy, paging).Select(entity => ProxyBase.Get(token.Context, entity));
            }

            if (IsHierarchical && FacetView.Structure != null)
            {
                if (FacetView.Structure?.Nodes.Count > 0)
                {
                    return
                        FacetView.Structure.Nodes.Select(
                            n => ProxyBase.GetOrCreate(token.Context, n));
                }
            }

            return
                GetRootEntities(token, paging, sorting, filter, lastVersionStrategy).Select(
                    entity => ProxyBase.Get(token.Context, entity));
        }

        /// <summary>
        /// A blank id or an unknown origin key yields null.
        /// </summary>
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            //team member view (i.e. my work items) is invalid because it is not a valid extension
            ValidateToken(token);

            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            var entity = Context.Storage.LoadByOriginKey<IEntity>(id);
            if (entity == null)
            {
                return null;
            }

            // An entity with no mapped form is still returned as a proxy of the loaded entity
            // itself.
            entity = FindMappedEntity(token, entity) ?? entity;  //Auto-correct the entity if facetView is in previous mode
            return ProxyBase.Get(token.Context, entity);

        }

        #endregion

        #endregion
    }
}
