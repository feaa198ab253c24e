/*
 * Lists release-managed elements in a grid: storage is queried for element and version containers
 * of the facet's top-level element types, and each result is shown as the last version the token's
 * role may see. ShowContainer chooses between containers and versions. Roles other than Access and
 * Viewer see containers in hierarchical data sources; everyone else gets last version entities
 * from Insert and GetProxyInternal. Filters, sorting and paging are handed to
 * StorageFindEntitiesUtility.FindEntities instead of being applied in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

public class RepositoryGridDataSource : LegacyElementsDataSource
{
    public RepositoryGridDataSource(SettingsBase settings) : base(settings)
    {
    }

    public override bool DisableSortingOnSelect => true;

    public override bool IsServerSideFilteringSupported => true;

    public override bool IsServerSideSortingSupported => true;

    public override ProxyBase Insert(
    ContextToken token,
    ProxyBase proxy,
    string type,
    string title)
    {
        if (!CanInsert(token, proxy, type)) return null;
        ReleaseCycleBehaviourBase releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
        if (releaseBehaviour == null) return null;

        ProxyBase persistedProxy = base.Insert(token, proxy, type, title);
        if (persistedProxy == null) return null;
        // When containers are shown, the inserted proxy is returned as it is.
        if (ShowContainer(token)) return persistedProxy;

        // The element already exists. We need to make sure the returned proxy is the element within the
        // container
        IEntity entity = releaseBehaviour.GetLastVersionEntity(persistedProxy.PrimaryEntity, token.Role, token.User, LastVersionStrategy.DetectFromRole, false);
        ProxyBase entityProxy = entity == null ? null : ProxyBase.GetOrCreate(token.Context, entity);
        // The version proxy must pass this source's Select; if there is no version or it is
        // filtered out, the persisted container proxy is returned.
        return Select(StorageUtility.YieldThis(entityProxy), token).FirstOrDefault() ?? persistedProxy;
    }

    /// <summary>
    /// Returns the parent when the parent is an element container, otherwise the proxy itself. For
    /// example, a version under its container maps to the container, and a container under a folder
    /// maps to itself.
    /// </summary>
    protected override ProxyBase GetElementContainerProxy(
        ContextToken token,
        ProxyBase proxy)
    {
        ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
        ProxyBase elementContainerProxy = proxy;
        ProxyBase parentProxy = GetParentProxy(token, proxy);
        if (parentProxy != null && releaseBehaviour.IsElementContainer(parentProxy.PrimaryEntity))
            elementContainerProxy = parentProxy;
        return elementContainerProxy;
    }

    protected override IEnumerable<ProxyBase> GetProxiesInternal(
        ContextToken token,
        ProxyBase proxy,
        Paging paging,
        IEnumerable<OrderByAttribute> sorting,
        ViewFilter filter,
        LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
    {
        ReleaseCycleBehaviourBase releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
        if (releaseBehaviour == null)
            return Enumerable.Empty<ProxyBase>();

        IEnumerable<ElementType> elementTypes;
        if (FacetView.IsHierarchical && FacetView.FacetType.OrderedHierarchicalElementRelationTypes
            .IsNotEmpty())
        {
            // Keeps only relation types whose parent type never appears as a child, which are the
            // roots. With relations A→B and B→C, B is a child in A→B, so B→C is dropped and only
            // A's element type is queried.
            elementTypes = FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                .Where(r => !FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                    .Any(c => c.ChildPrimaryType == r.ParentPrimaryType))
                .Select(e => Facet.Type.ElementTypesByPrimaryType[e.ParentPrimaryType]);
        }
        else
        {
            elementTypes = FacetView.GetElementTypes();    
        }
        
        // Version entity types are left out, so the query asks only for container-level types.
        var elementTypeStrings = elementTypes.Select(t => t.PrimaryMapping.EntityTypeString)
            .Where(t => !releaseBehaviour.IsVersionEntity(t, false))
            .ToList();

        if (paging?.SelectedEntity != null)
        {
            // The selected entity is mapped to its element container. It is cleared if its type is
            // not in a non-empty type list, or if it is an item that is neither an element
            // container nor a version container, so paging only points at something the query can
            // return.
            paging.SelectedEntity = GetElementContainerProxy(token, ProxyBase.Get(token.Context, paging.SelectedEntity, null))?.PrimaryEntity;
            if (paging.SelectedEntity != null && !paging.SelectedEntity.Type.In(elementTypeStrings) && elementTypeStrings.IsNotEmpty()) 
                paging.SelectedEntity = null;
            if (paging.SelectedEntity is IItem selectedItem && !selectedItem.Kind.In(ItemKind.ElementContainer, ItemKind.VersionContainer)) 
                paging.SelectedEntity = null;
        }

        ApplicationLayerStorage applicationLayerStorage = token.Context.Storage;
        // With no sorting given, the facet view's OrderBy is used.
        IEnumerable<OrderByAttribute> sorting1 = sorting.IsNotEmpty() ? sorting : FacetView.OrderBy;
        int selectMax = -1;
        IEnumerable<Type> types = StorageUtility.YieldThis(typeof(IItem)); // Only elements can pass. Variants are not supposed to appear below this level.
        List<string> entityTypes = elementTypeStrings;
        IEnumerable<IEntity> entities = StorageFindEntitiesUtility.FindEntities(applicationLayerStorage, sorting1, selectMax, types, entityTypes,
            GetAttributeFilters(token, filter), (CultureInfo)null, paging, StorageUtility.Yield(ItemKind.ElementContainer, ItemKind.VersionContainer), token, 
            LastVersionStrategy.DetectFromRole, PermissionType.OpenElement);
        // Each container found is mapped lazily to its last version for the role. Containers with
        // no version are dropped, and for Viewer and Access so are expired versions.
        return entities.Select(c =>
            {
                IEntity lastVersionEntity = releaseBehaviour.GetLastVersionEntity(c, token.Role, token.User, LastVersionStrategy.DetectFromRole, false);
                if (lastVersionEntity == null) return null;
                if (token.Role.In(Framework.FrameworkServices.Configuration.Rules.Role.Viewer, Framework.FrameworkServices.Configuration.Rules.Role.Access) 
                    && releaseBehaviour.IsInStateExpired(lastVersionEntity))
                    return null;
                return ProxyBase.Get(token.Context, lastVersionEntity, null);
            })
            .ExcludeNullValues();
    }

    protected override ProxyBase GetProxyInternal(
        ContextToken token,
        string id)
    {
        ProxyBase proxy = base.GetProxyInternal(token, id);
        ReleaseCycleBehaviourBase releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
        // The base proxy is returned unchanged when it is null, when there is no release
        // behaviour, when it is not a container, or when containers are shown.
        if (proxy == null || releaseBehaviour == null || (!(releaseBehaviour.IsElementContainer(proxy.PrimaryEntity) ||
            releaseBehaviour.IsVersionContainer(proxy.PrimaryEntity)) || ShowContainer(token)))
            return IsContainedInThis(token, proxy) ? proxy : null;
        IEntity lastVersionEntity = releaseBehaviour.GetLastVersionEntity(proxy.PrimaryEntity, token.Role, token.User, LastVersionStrategy.DetectFromRole);
        if (lastVersionEntity == null)
            lastVersionEntity = releaseBehaviour.GetLastVersionEntity(proxy.PrimaryEntity, token.Role, token.User, LastVersionStrategy.DetectFromRole);
        var lastVersionProxy = lastVersionEntity != null ? ProxyBase.Get(token.Context, lastVersionEntity) : null;
       
        if (lastVersionProxy != null)
        {
            // The version proxy takes the container's DefiningShape as both its hierarchical and
            // its defining shape.
            lastVersionProxy.HierarchicalShape = proxy.DefiningShape;
            lastVersionProxy.DefiningShape = proxy.DefiningShape;
        }
        return IsContainedInThis(token, lastVersionProxy) ? lastVersionProxy : null;
    }

    /// <summary>
    /// True only for roles other than Access and Viewer, and only when the facet view's data source
    /// is hierarchical.
    /// </summary>
    protected virtual bool ShowContainer(ContextToken token) => 
        !token.Role.In(Framework.FrameworkServices.Configuration.Rules.Role.Access, Framework.FrameworkServices.Configuration.Rules.Role.Viewer) 
        && token.FacetView.DataSource.IsHierarchical;
}
