/*
 * Serves organization elements that are under release management, pointing inserts, listings and
 * parent changes at the element container that InferElementContainerFromProxy finds for the given
 * proxy. Listings hide entities whose release-cycle type has an element container type but which
 * are not containers themselves. Remove gathers the proxy's version containers, version entities
 * and recursive children into one set. It moves the release container's other entries up to the
 * container's hierarchy parent, then in one transaction detaches the entries it cannot delete and
 * deletes the rest. Remove, CanInsertInternal, CanRemoveInternal and GetProxiesInternal give false
 * or an empty list when the context has no release behaviour.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

public class OrganizationDataSource : LegacyElementsDataSource
{
    public OrganizationDataSource(SettingsBase settings) : base(settings)
    {
    }

    public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
    {
        // Insert works on the inferred element container, not on the proxy it was given. Unlike
        // CanChangeParentInternal there is no fallback, so a null inference is passed on to
        // base.Insert as null.
        proxy = InferElementContainerFromProxy(token, proxy);
        return base.Insert(token, proxy, type, title);
    }

    public override bool Remove(ContextToken token, ProxyBase proxy)
    {
        if (token == null)
            throw new ParameterException("token", "Remove");
        if (proxy == null)
            throw new ParameterException("proxy", "Remove");
        // The permission check comes before anything is collected or moved, so a refused removal
        // changes nothing.
        if (!CanRemove(token, proxy))
            return false;

        // A set, so an entity reached both as a version entity and as a recursive child is handled
        // only once.
        HashSet<ProxyBase> subtreeProxies = new HashSet<ProxyBase>();
        ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
        if (releaseBehaviour == null)
            return false;
        ProxyBase elementContainerProxy = GetElementContainerProxy(token, proxy);

        if (elementContainerProxy != null)
        {
            ProxyBase parentElementContainerProxy = GetParentProxy(token, elementContainerProxy);
            IItem elementContainer = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
            // Re-parenting needs both a hierarchy parent of the container proxy and a release
            // element container; if either is missing, this step is skipped.
            if (parentElementContainerProxy != null && elementContainer != null)
            {
                // Proxies listed under the release element container, minus its own subjacent
                // version entities, are moved to the container proxy's hierarchy parent. This
                // keeps them in the hierarchy after the subtree is removed.
                ProxyBase elementContainerParentProxy = ProxyBase.Get(token.Context, elementContainer, null);
                var elementContainerSiblings = GetProxies(token, elementContainerParentProxy)
                                            .Except(releaseBehaviour.GetSubjacentVersionEntities(elementContainer).Select(e => ProxyBase.Get(token.Context, e, null)));
                foreach (ProxyBase sibling in elementContainerSiblings)
                    ChangeParent(token, sibling, parentElementContainerProxy);
            }
        }
        
        ReleaseCycleElementType releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
        // Only element containers add their release structure. Version entities are fetched as the
        // Editor role with the system user, so they are not limited to what the caller can see.
        // Version containers are added only when the type supports variants.
        if (releaseCycleElementType != null && releaseCycleElementType.IsElementContainer(proxy.PrimaryEntity))
        {
            if (releaseCycleElementType.SupportsVariants)
                subtreeProxies.UnionWith(releaseBehaviour.GetVersionContainers(proxy.PrimaryEntity).Select(e => ProxyBase.Get(token.Context, e, null)).ToList());
            subtreeProxies.UnionWith(releaseBehaviour.GetVersionEntities(proxy.PrimaryEntity, 
                                                                         Framework.FrameworkServices.Configuration.Rules.Role.Editor,
                                                                         token.Context.Storage.GetSystemUser()).Select(e => ProxyBase.Get(token.Context, e, null)).ToList());
        }

        subtreeProxies.UnionWith(GetChildEntitiesRecursive(token, proxy).Select(e => ProxyBase.Get(token.Context, e, null)).ToList());
        // Whatever GetDeletableProxies leaves out of the collected set is only detached from the
        // hierarchy, never deleted.
        List<ProxyBase> deletableProxies = GetDeletableProxies(token, subtreeProxies).ToList();

        using (TransactionScope transaction = new TransactionScope(token.Context.Storage))
        {
            // An entry that cannot be deleted leaves the hierarchy only if it has no parent or its
            // parent may itself be removed; otherwise it stays where it is.
            foreach (ProxyBase elementProxy in subtreeProxies.Except(deletableProxies))
            {
                var parentProxy = GetParentProxy(token, elementProxy);
                if (parentProxy == null || CanRemove(token, parentProxy))
                    RemoveFromHierarchy(token, elementProxy);
            }

            // The primary and secondary entities of every kept proxy are passed to
            // GetEntitiesToDelete, so an entity shared with a kept entry is not deleted.
            IEnumerable<IEntity> entitiesToKeep = subtreeProxies.Except(deletableProxies).SelectMany(p => p.SecondaryEntities.Union(p.PrimaryEntity.YieldThis()));
            token.Context.Storage.Delete(deletableProxies.SelectMany(p => GetEntitiesToDelete(token, p, entitiesToKeep)));
            // Commit runs only after both detaching and deleting have finished inside the scope.
            transaction.Commit();
        }

        // The result is true even when nothing in the set turned out to be deletable.
        return true;
    }

    protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
    {
        // If no container can be inferred, the check falls back to the original proxy.
        proxy = InferElementContainerFromProxy(token, proxy) ?? proxy;
        return base.CanChangeParentInternal(token, proxy);
    }

    protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
    {
        if (!TryValidateToken(token, EditPermissionsRequired(token), false))
            return false;
        // A hierarchical source needs a target proxy to insert under.
        if (IsHierarchical && proxy == null)
            return false;
        if (FacetView.IsCreationDisabled)
            return false;
        IDictionary<string, IEnumerable<IType>> staticEntityTypes = GetInsertableStaticTypes(token);
        if (staticEntityTypes.IsEmpty())
            return false;
        var releaseBehaviour = Context.Behaviours?.ReleaseBehaviour;
        if (releaseBehaviour == null)
            return false;

        // The inferred container is required even for non-hierarchical sources; without one,
        // insertion is refused.
        proxy = InferElementContainerFromProxy(token, proxy);
        if (proxy == null)
            return false;

        // A read-only release-managed container blocks inserts only in hierarchical views.
        if (IsHierarchical && releaseBehaviour.IsUnderReleaseManagement(proxy.PrimaryEntity) && 
            releaseBehaviour.IsReadOnly(proxy.PrimaryEntity))
            return false;

        // When the container has an element type, the type's name must key a non-empty list of
        // insertable static types. A null type accepts any of those types; otherwise the type must
        // match one Key.
        if (proxy?.ElementType != null)
        {
            // Only some entity types can be inserted on the version containers
            return staticEntityTypes.TryGetValue(proxy?.ElementType?.Name, out var insertableEntityTypes) && 
                   insertableEntityTypes.IsNotEmpty() && 
                   (type == null || insertableEntityTypes.Any(t => t.Key == type));
        }

        return true;
    }

    protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
    {
        // Only an explicit false from the base vetoes; a null result carries on to the checks
        // below.
        if (base.CanRemoveInternal(token, proxy) == false)
            return false;
        if (!TryValidateToken(token, EditPermissionsRequired(token), false))
            return false;
        if (proxy == null)
            return false;
        if (!proxy.IsDeletable)
            return false;
        ReleaseCycleBehaviourBase releaseBehaviour = Context.Behaviours?.ReleaseBehaviour;
        if (releaseBehaviour == null)
            return false;

        // Any deletion mode other than the default allows removal at once, skipping the container
        // checks below.
        if (releaseBehaviour.CanDelete(token, proxy.PrimaryEntity) != default(ReleaseCycleBehaviourBase.DeletionMode))
            return true;

        // Removing an element container itself needs a privileged user.
        if (releaseBehaviour.IsElementContainer(proxy.PrimaryEntity) && !token.User.IsPrivileged)
            return false;

        IItem elementContainer = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
        // In all other cases the entity is removable only if it belongs to an element container.
        return elementContainer != null;
    }

    protected override IEnumerable<ProxyBase> GetProxiesInternal(
        ContextToken token,
        ProxyBase proxy,
        Paging paging,
        IEnumerable<OrderByAttribute> sorting,
        ViewFilter filter,
        LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
    {
        if (token == null)
            throw new ParameterException("token", "GetProxiesInternal");
        ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours?.ReleaseBehaviour;
        if (releaseBehaviour == null)
            return Enumerable.Empty<ProxyBase>();
        proxy = InferElementContainerFromProxy(token, proxy);
        // The base is always called with DetectFromRole, whatever lastVersionStrategy was passed.
        // The filter keeps entities with no release-cycle type, types without an element container
        // type, and containers, so versions held inside containers are hidden.
        return base.GetProxiesInternal(token, proxy, paging, sorting, filter, LastVersionStrategy.DetectFromRole).Where(p =>
        {
            ReleaseCycleElementType rcType = releaseBehaviour.GetReleaseCycleElementType(p.PrimaryEntity);
            if (rcType == null)
                return true;
            if (!rcType.HasElementContainerType)
                return true;
            if (rcType.IsElementContainer(p.PrimaryEntity))
                return true;
            return false;
        });
    }

    protected override ProxyBase GetProxyInternal(ContextToken token, string id)
    {
        // The id is read as an origin key. A mapped entity, when FindMappedEntity finds one,
        // replaces the loaded entity.
        IEntity entity = token.Context.Storage.LoadByOriginKey<IEntity>(id);
        if (entity == null)
            return null;
        entity = this.FindMappedEntity(token, entity) ?? entity;
        ProxyBase proxy = ProxyBase.Get(token.Context, entity, null);
        // For the Access and Viewer roles, the proxy is swapped for the version that the release
        // behaviour infers from it.
        if (token.Role.In(Framework.FrameworkServices.Configuration.Rules.Role.Access, Framework.FrameworkServices.Configuration.Rules.Role.Viewer))
        {
            ReleaseCycleBehaviourBase releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
            if (releaseBehaviour != null)
                proxy = releaseBehaviour.InferVersionFromProxy(token, proxy);
        }
        // A proxy outside this source gives null rather than the proxy.
        return IsContainedInThis(token, proxy) ? proxy : null;
    }
}
