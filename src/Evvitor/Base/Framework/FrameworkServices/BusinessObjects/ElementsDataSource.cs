/*
 * Serves a facet view's elements: it answers whether an element may be removed, copied, inserted
 * or moved to a new parent, and it does the removal, copy and reparenting against storage. Removal
 * and copy each run inside one TransactionScope that is committed only after every step has run.
 * Insertable types are kept in a dictionary keyed by the parent element type's name when the view
 * is hierarchical, or under the single key "ALL" when it is not. CanInsertInternal and
 * GetInsertableDynamicTypesInternal both read that dictionary. FindMappedEntity turns a version or
 * container entity into the variant whose type the view shows; GetProxyInternal and
 * GetProxiesInternal rely on it.
 */
namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.Exceptions;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;

    /// <summary>
    /// The elements data source.
    /// </summary>
    public class ElementsDataSource : FacetViewDataSourceBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ElementsDataSource"/> class.
        /// </summary>
        /// <param name="settings">
        /// The settings.
        /// </param>
        public ElementsDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        #endregion

        #region Public Methods

        /// <inheritdoc />
        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            // Invalid input and a denied CanRemove all give false instead of throwing, so callers
            // can treat false as "nothing was removed".
            if (token == null)
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (!this.CanRemove(token, proxy))
            {
                return false;
            }

            // With no release behaviour the deletion mode falls back to Single, so the children of
            // a hierarchical element are still moved up to its parent.
            var behaviour = token.Context.Behaviours.ReleaseBehaviour;
            var deletionMode = behaviour?.CanDelete(token, proxy.PrimaryEntity) ?? ReleaseCycleBehaviourBase.DeletionMode.Single;
            var parentEntity = this.GetParentEntity(token, proxy);

            // Reparenting, relation removal, permalink deletion and entity deletion share this one
            // scope, and Commit runs only once all of them have finished.
            using (var scope = new TransactionScope(token.Context.Storage))
            {
                // Only a non-root element in a hierarchical view whose mode is Single, All or
                // ElementContainer gets this step: each child is moved to the removed element's
                // parent, then the element's own link to that parent is removed. Other modes and
                // root elements skip both steps.
                if (this.IsHierarchical && parentEntity != null)
                {
                    var parent = ProxyBase.Get(token.Context, parentEntity);
                    if (deletionMode.In(
                        ReleaseCycleBehaviourBase.DeletionMode.Single,
                        ReleaseCycleBehaviourBase.DeletionMode.All,
                        ReleaseCycleBehaviourBase.DeletionMode.ElementContainer))
                    {
                        // The query is lazy and runs during the foreach, so the children are read
                        // before RemoveChildRelation changes any links.
                        var children = this.GetChildEntities(token, proxy).Select(e => ProxyBase.Get(token.Context, e));
                        foreach (var child in children)
                        {
                            // A child that fails to move does not stop the removal, because the
                            // result of TryMoveToParent is not checked.
                            this.TryMoveToParent(token, child, proxy, parent);
                        }

                        this.RemoveChildRelation(token, parent, proxy);
                    }
                }

                var primaryEntities = new HashSet<IEntity>();

                // The set to delete starts from what the release behaviour reports as deletable
                // for this element, which may be more than the proxy's primary entity when
                // versions and containers are involved. Without a release behaviour it is the
                // proxy's primary entity alone.
                var deletableReleaseCycleElementTypeEntities = behaviour?.GetDeletableReleaseCycleElementTypeEntities(token, proxy) ?? new IEntity[] { proxy.PrimaryEntity };

                primaryEntities.UnionWith(deletableReleaseCycleElementTypeEntities);

                // These are the entity type strings of every mapping of the hierarchical relation
                // types. A linked item is deleted with the element only when its Type is one of
                // these strings.
                var relationEntityTypeStrings = this.GetHierarchicalElementRelationTypes().SelectMany(t => t.Mappings)
                    .Select(m => m.EntityTypeString);

                // For each IItem being deleted, its source and target items of a hierarchical
                // relation type are collected, so the relation records go away together with the
                // elements they join.
                var sourceItems = primaryEntities.OfType<IItem>().SelectMany(i => i.GetSourceItems().Where(c => relationEntityTypeStrings.Any(t => t == c?.Type))).ToList();

                var targetItems = primaryEntities.OfType<IItem>().SelectMany(i => i.GetTargetItems().Where(c => relationEntityTypeStrings.Any(t => t == c?.Type))).ToList();
                // Because this is a HashSet, a relation item reached from two deleted entities is
                // deleted only once, for example one that is the source of A and the target of B.
                primaryEntities.UnionWith(sourceItems);
                primaryEntities.UnionWith(targetItems);

                // Permalinks are removed before the entities, and in the same transaction.
                this.DeletePermaLinksOfEntities(token, primaryEntities);
                token.Context.Storage.Delete(primaryEntities);

                scope.Commit();

                return true;
            }
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            if (!this.TryValidateToken(token))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            // A privileged user skips the edit-permission check and the check for a root element.
            if (token.User?.IsPrivileged ?? false)
            {
                return true;
            }

            if (!this.Facet.UserCanEdit)
            {
                return false;
            }

            // In a hierarchical view a root element, which has no parent, cannot change parent
            // unless the user is privileged.
            if (this.IsHierarchical && this.GetParentEntity(token, proxy) == null)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy)
        {
            // A missing ElementType gives false through GetValueOrDefault. The proxy itself is
            // used without a null check.
            return (proxy.ElementType?.IsConsolidatable).GetValueOrDefault();
        }

        /// <inheritdoc />
        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            // All of these checks must pass, and the first one that fails returns false.
            if (!this.TryValidateToken(token))
            {
                return false;
            }

            if (!this.Facet.UserCanEdit)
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

        /// <inheritdoc />
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            // An empty dictionary, for example from an invalid token, means nothing can be
            // inserted.
            var staticTypes = this.GetInsertableStaticTypes(token);
            if (staticTypes.IsEmpty())
            {
                return false;
            }

            IEnumerable<IType> types;
            if (this.IsHierarchical)
            {
                if (proxy == null || proxy.ElementType == null)
                {
                    return false;
                }

                // In a hierarchical view the entry is found by the proxy's element type name; a
                // flat view uses the single "ALL" entry.
                if (!staticTypes.TryGetValue(proxy.ElementType.Name, out types))
                {
                    return false;
                }
            }
            else
            {
                if (!staticTypes.TryGetValue("ALL", out types))
                {
                    return false;
                }
            }

            // Once an entry exists, a privileged user may insert even if its type list is empty or
            // does not include the requested type.
            if (token.User.IsPrivileged)
            {
                return true;
            }

            if (types.IsEmpty())
            {
                return false;
            }

            // A null type means any insert. Otherwise the type matches if it equals an allowed
            // type's key, or if an allowed element type has a mapping keyed by it: type "T" passes
            // when allowed element type "E" has a mapping "T".
            return type == null || types.Any(t => t.Key == type)
                   || types.Where(t => this.Facet.Type.ElementTypes.ContainsKey(t.Key))
                       .Select(t => this.Facet.Type.ElementTypes[t.Key]).Any(e => e.Mappings.ContainsKey(type));
        }

        /// <inheritdoc />
        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            // This method places no limit on moving, whatever the input.
            return true;
        }

        /// <inheritdoc />
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // The base result may be null, meaning undecided. Only an explicit false denies here,
            // and null goes on to the checks below.
            var canRemove = base.CanRemoveInternal(token, proxy);
            if (canRemove == false)
            {
                return false;
            }

            if (!this.TryValidateToken(token, EditPermissionsRequired(token)))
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

            // With no release behaviour, removal is allowed. Otherwise a deletion mode of None
            // blocks it.
            var releaseBehaviour = this.Context.Behaviours.ReleaseBehaviour;
            return releaseBehaviour == null || releaseBehaviour.CanDelete(token, proxy.PrimaryEntity) != ReleaseCycleBehaviourBase.DeletionMode.None;
        }

        /// <inheritdoc />
        protected override bool CanRemoveValidate(ContextToken token)
        {
            // This is the same token validation that CanRemoveInternal does after the base check.
            return this.TryValidateToken(token, EditPermissionsRequired(token));
        }

        /// <inheritdoc />
        protected override bool ChangeParentInternal(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
        {
            if (token == null)
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            if (newParentProxy == null)
            {
                return false;
            }

            // Asking to move an element to the parent it already has returns false, and no
            // relation is touched.
            var parent = this.GetParentProxyInternal(token, proxy);
            if (parent == newParentProxy)
            {
                return false;
            }

            // A root element has no relation to remove. If removing the old relation fails, no new
            // one is added, so the element keeps its old parent.
            if (parent != null)
            {
                if (!this.RemoveChildRelation(token, parent, proxy))
                {
                    return false;
                }
            }

            return this.AddChildRelation(token, newParentProxy, proxy, true);
        }

        /// <inheritdoc />
        protected override ProxyBase CopyInternal(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
        {
            // Unlike the Can methods, this throws on a missing proxy instead of returning false.
            this.ValidateToken(token);

            if (proxy == null)
            {
                throw new ParameterException("proxy", "CopyInternal");
            }

            if (newParentProxy == null)
            {
                // With no target given, the copy goes under the source's current parent as
                // reported by the facet view's data source; that can still be null for a root
                // element.
                newParentProxy = token.FacetView?.DataSource?.GetParentProxy(token, proxy);
            }

            var hierarchicalType = this.GetHierarchicalRelationType(newParentProxy, proxy);
            // If no hierarchical relation type links this parent and proxy, nothing is copied and
            // null is returned.
            if (hierarchicalType == null)
            {
                return null;
            }

            ProxyBase copy;

            using (var scope = new TransactionScope(this.Context.Storage))
            {
                // A hierarchical view copies the whole element through CopyElementComplete. A flat
                // view copies only the mapped item into the same storage.
                if (this.IsHierarchical)
                {
                    copy = proxy.CopyElementComplete(token);
                }
                else
                {
                    var item = this.Context.Storage.CopyTo(this.Context.Storage, proxy.GetMappedItem());

                    copy = ProxyBase.GetOrCreate(token.Context, item);
                }

                // The copy is attached to its parent inside the same transaction as the copy
                // itself.
                if (copy != null && newParentProxy != null)
                {
                    this.ChangeParent(token, copy, newParentProxy);
                }

                scope.Commit();
                return copy;
            }
        }

        /// <summary>
        /// Finds an equivalent entity within the elements data sources
        /// </summary>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <param name="entity">
        /// The entity.
        /// </param>
        /// <returns>
        /// The mapped entity.
        /// </returns>
        protected IEntity FindMappedEntity(ContextToken token, IEntity entity)
        {
            if (entity == null)
            {
                return null;
            }

            // In a hierarchical view with ordered relation types, the candidates are the distinct
            // parent and child primary types of those relations. Otherwise they are the view's
            // element types.
            var elementTypes = this.FacetView.IsHierarchical && this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty() ? this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.SelectMany(
                r => StorageUtility.Yield(r.ParentPrimaryType, r.ChildPrimaryType))
                .Distinct().Select(t => this.Facet.Type.ElementTypesByPrimaryType[t]) : this.FacetView.GetElementTypes();
            // The candidates are narrowed to valid types allowed by the content filters, where no
            // definition or empty filters allow all. What remains is their primary mapping entity
            // type strings.
            var primaryTypes = new HashSet<string>(
                elementTypes.GetValid(token, false).Where(
                        t => this.ContentDefinition == null || this.ContentDefinition.ContentFilters.IsEmpty()
                             || this.ContentDefinition.ContentFilters.ContainsKey(t.Key))
                    .Select(t => t.PrimaryMapping.EntityTypeString));

            var type = entity.Type;
            // An entity whose type the view already shows is returned unchanged.
            if (primaryTypes.Contains(type))
            {
                return entity;
            }

            // The remaining steps need the token's context, role and user.
            if (token == null)
            {
                return null;
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return null;
            }

            // The entity's version, version container and element container are tried in that
            // order, and the first one whose type the view shows is returned. If both the version
            // type and the element container type are shown, the version wins.
            var info = releaseBehaviour.GetReleaseCycleElementType(entity);
            if (info == null)
            {
                return null;
            }

            if (primaryTypes.Contains(info.VersionType))
            {
                // The version entity is chosen for the token's role and user.
                return releaseBehaviour.GetVersionEntity(entity, token.Role, token.User);
            }

            if (primaryTypes.Contains(info.VersionContainerType))
            {
                return releaseBehaviour.GetVersionContainer(entity);
            }

            if (primaryTypes.Contains(info.ElementContainerType))
            {
                return releaseBehaviour.GetElementContainer(entity);
            }

            return null;
        }

        /// <inheritdoc />
        protected override IDictionary<CandidateDirection, IEnumerable<IType>> GetInsertableDynamicTypesInternal(ContextToken token, ProxyBase proxy)
        {
            // Without the architectural permissions feature, the base behaviour applies unchanged.
            if (token?.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") != true)
            {
                return base.GetInsertableDynamicTypesInternal(token, proxy);
            }

            // The key is the proxy's element type name. A hierarchical view with no element type
            // gives null and falls back to the base; a flat view uses "ALL".
            var key = proxy?.ElementType != null ? proxy.ElementType.Name : (this.IsHierarchical ? null : "ALL");
            IEnumerable<IType> candidates = null;
            if (key != null)
            {
                this.GetInsertableStaticTypes(token).TryGetValue(key, out candidates);
            }

            if (candidates == null)
            {
                return base.GetInsertableDynamicTypesInternal(token, proxy);
            }

            var result = new Dictionary<CandidateDirection, IEnumerable<IType>>();

            var returnAllTypes = true;
            // In a hierarchical view with a proxy, the permission is checked on the proxy's
            // primary entity. Otherwise the user's default permissions decide.
            returnAllTypes = (proxy != null && this.IsHierarchical) ? PermissionHelper.IsPermitted(token, proxy.PrimaryEntity, PermissionType.NewArchitecturalElement) : PermissionHelper.GetDefaultPermissions(token.User, token.Context).IsPermitted(PermissionType.NewArchitecturalElement);

            // Without that permission, architectural element types are filtered out. Only the
            // Inner direction is returned.
            result.Add(CandidateDirection.Inner, candidates.Where(t => returnAllTypes || (t as ElementType)?.IsArchitectural != true));

            return result;
        }

        /// <inheritdoc />
        protected override IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypesInternal(
            ContextToken token,
            bool editPermissionsRequired,
            bool creationPermissionsRequired)
        {
            // A failed validation gives an empty dictionary, which callers read as "nothing
            // insertable".
            if (!this.TryValidateToken(token, editPermissionsRequired))
            {
                return new Dictionary<string, IEnumerable<IType>>();
            }

            if (this.IsHierarchical)
            {
                var facetType = this.FacetView.FacetType;
                System.Predicate<ElementType> predicate = null;
                // With the feature on, an architectural type skips the role check here. Whether it
                // may be created is decided later by the NewArchitecturalElement permission.
                if (token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                {
                    predicate = x => !x.IsCreationDisabled && (x.IsArchitectural || x.IsValidByRoles(token, editPermissionsRequired, creationPermissionsRequired));
                }
                else
                {
                    predicate = x => !x.IsCreationDisabled && x.IsValidByRoles(token, editPermissionsRequired, creationPermissionsRequired);
                }

                // For each element type, taken as a would-be parent, the entry lists the visible,
                // creatable child types reachable through a valid hierarchical relation. Distinct
                // drops a child type that is reached through several relations. ToDictionary
                // throws if two element types share a name.
                return facetType.OrderedElementTypes.ToDictionary(
                    t => t.Name,
                    type => this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.GetValidByRoles(
                            token,
                            editPermissionsRequired,
                            creationPermissionsRequired)
                        .Where(t => IsPossibleHierarchicalRelation(token, type, t))
                        .Select(x => facetType.ElementTypesByPrimaryType[x.ChildPrimaryType])
                        .Where(x => x.IsVisible && predicate(x))
                        .GetValid(token, editPermissionsRequired, creationPermissionsRequired, token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                        .Distinct()
                        .OfType<IType>());
            }

            // In a flat view with facet permissions on, a missing insert permission, checked with
            // no entity, leaves nothing insertable.
            if (token.Context.ActivatedFeatures.Contains("FacetPermissionsFeature") &&
                !PermissionHelper.IsPermitted(token, null, this.RequiredInsertPermission))
            {
                return new Dictionary<string, IEnumerable<IType>>();
            }

            var elementTypes = this.FacetView.GetElementTypes();
            // ToList evaluates the list once, and the "ALL" entry then holds that result.
            IEnumerable<IType> types = elementTypes.Where(x => !x.IsCreationDisabled).GetValid(
                    token,
                    editPermissionsRequired,
                    creationPermissionsRequired,
                    false)
                .ToList();

            return StorageUtility.YieldThis("ALL").ToDictionary(t => t, _ => types);
        }

        /// <inheritdoc />
        protected override ProxyBase GetParentProxyInternal(ContextToken token, ProxyBase proxy)
        {
            // Unlike ChangeParentInternal, this throws on a missing proxy. It returns null for a
            // root element.
            this.ValidateToken(token);

            if (proxy == null)
            {
                throw new ParameterException("proxy", "GetParentProxyInternal");
            }

            var parent = this.GetParentEntity(token, proxy);
            if (parent == null)
            {
                return null;
            }

            return ProxyBase.Get(token.Context, parent);
        }

        /// <inheritdoc />
        protected override IEnumerable<ProxyBase> GetProxiesInternal(
            ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            this.ValidateToken(token);

            if (paging != null)
            {
                // The selected entity is swapped for its mapped variant. It is kept only if this
                // data source can resolve that variant's origin key to a proxy; otherwise the
                // selection is cleared.
                var selectedEntity = this.FindMappedEntity(token, paging.SelectedEntity);
                paging.SelectedEntity = selectedEntity != null && this.GetProxy(token, selectedEntity.OriginKey) != null
                    ? selectedEntity
                    : null;
            }

            // With a proxy given, the result is that proxy's children rather than root elements.
            if (proxy != null)
            {
                return this.GetChildEntities(token, proxy, paging, filter).Select(entity => ProxyBase.Get(token.Context, entity));
            }

            if (this.IsHierarchical)
            {
                if (this.FacetView.Structure != null)
                {
                    // Structure nodes, when there are any, replace the root query. A node under
                    // version management is replaced by the last version of its element container,
                    // chosen by lastVersionStrategy.
                    if (this.FacetView.Structure?.Nodes.Count > 0)
                    {
                        var structureProxies = this.FacetView.Structure.Nodes.Select(n => ProxyBase.GetOrCreate(token.Context, n));
                        var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

                        return structureProxies.Select(p =>
                        {
                            if (releaseBehaviour.IsUnderVersionManagement(p.PrimaryEntity))
                            {
                                var element = releaseBehaviour.GetElementContainer(p.PrimaryEntity);
                                if (element != null)
                                {
                                    return ProxyBase.Get(token.Context, releaseBehaviour.GetLastVersionEntity(element, token, lastVersionStrategy));
                                }
                            }

                            return p;
                        });
                    }
                }
            }

            // Flat views, and hierarchical views with no structure nodes, list the root entities.
            var entities = this.GetRootEntities(token, paging, sorting, filter, lastVersionStrategy);
            return entities.Select(entity => ProxyBase.Get(token.Context, entity));
        }

        /// <inheritdoc />
        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            // If no entity has this origin key, null is returned.
            var entity = this.Context.Storage.LoadByOriginKey<IEntity>(id);
            if (entity == null)
            {
                return null;
            }

            // Where a mapped variant exists it replaces the loaded entity; otherwise the loaded
            // entity is used.
            entity = this.FindMappedEntity(token, entity) ?? entity;

            var proxy = ProxyBase.Get(token.Context, entity);

            // An entity this data source does not contain gives null even when it exists in
            // storage.
            if (!this.IsContainedInThisInternal(token, proxy))
            {
                return null;
            }

            return proxy;
        }

        /// <summary>
        /// The is contained in this internal.
        /// </summary>
        /// <param name="token">
        /// The token.
        /// </param>
        /// <param name="proxy">
        /// The proxy.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        protected virtual bool IsContainedInThisInternal(ContextToken token, ProxyBase proxy)
        {
            // Subclasses can override this to change which proxies GetProxyInternal accepts.
            return this.IsContainedInThis(token, proxy);
        }

        #endregion

        /// <summary>
        /// The result of each TryDeletePermaLinks call is ignored, so one entity's failure does not
        /// stop the others.
        /// </summary>
        private void DeletePermaLinksOfEntities(ContextToken token, IEnumerable<IEntity> entities)
        {
            foreach (var entity in entities)
            {
                PermaLinkUtility.TryDeletePermaLinks(token.Context, entity);
            }
        }
    }
}
