/*
 * Provides the child list of a hierarchical diagram and lets a shown child be detached from its
 * parent. A child is kept only when one of its relation's mapped entity types links the parent's
 * storage item to the child, either directly or through the child's element container.
 * CanRemoveInternal checks whether a removal is allowed and Remove carries it out. Both find the
 * parent through the facet view's data source and rely on GetRemovableChildRelations. That method
 * keeps the parent's child relations that map the proxy and that the user's role may edit.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class HierarchicalDiagramDataSource : ElementsDataSource
  {
    public HierarchicalDiagramDataSource(SettingsBase settings) : base(settings)
    {
    }

    public override bool CanRefreshChildRelations(ContextToken token, ProxyBase proxy) => true;

    /// <summary>
    /// Collections opened in diagram context are read-only in addition to whatever the base class
    /// marks read-only.
    /// </summary>
    public override bool IsReadOnlyCollection(ContextToken token, ProxyBase proxy) => base.IsReadOnlyCollection(token, proxy) || proxy.ReadOnlyCollectionContext == ReadOnlyCollectionContext.Diagram;

    /// <summary>
    /// Stops early when removal is disallowed, there is no parent, the parent's collection is
    /// read-only or no removable relation matches. Otherwise it tries every matching relation and
    /// returns true if at least one removal succeeded, so a partial success still reports true.
    /// </summary>
    public override bool Remove(ContextToken token, ProxyBase proxy)
    {
      if (!CanRemove(token, proxy))
        return false;
      ProxyBase parentProxy = token.FacetView.DataSource.GetParentProxy(token, proxy);
      if (parentProxy == null || IsReadOnlyCollection(token, parentProxy))
        return false;
      IEnumerable<FacetViewDataSourceBase.EntityWithRelation> entitiesWithRelations = GetRemovableChildRelations(token, proxy, parentProxy);
      if (entitiesWithRelations.IsEmpty())
        return false;
      bool flag = false;
      foreach (FacetViewDataSourceBase.EntityWithRelation relation in entitiesWithRelations)
      {
        if (RemoveChildRelation(token, parentProxy, proxy, relation.Relation, false, true))
          flag = true;
      }
      return flag;
    }

    protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
    {
      bool? nullable = base.CanRemoveInternal(token, proxy);
      var flag = false;
      // Only a definite false from the base blocks removal here; null or true fall through to the
      // checks below.
      if (nullable.GetValueOrDefault() == flag && nullable.HasValue)
        return new bool?(false);
      if (!TryValidateToken(token, EditPermissionsRequired(token), false))
        return new bool?(false);
      if (proxy == null)
        return new bool?(false);
      ProxyBase parentProxy = token.FacetView.DataSource.GetParentProxy(token, proxy);
      if (parentProxy == null)
        return new bool?(false);
      // Removal is allowed only when the parent entity is under version management.
      if (!token.Context.Behaviours.ReleaseBehaviour.IsUnderVersionManagement(parentProxy.PrimaryEntity))
        return new bool?(false);
      if (IsReadOnlyCollection(token, parentProxy))
        return new bool?(false);
      IEnumerable<FacetViewDataSourceBase.EntityWithRelation> removableChildRelations = GetRemovableChildRelations(token, proxy, parentProxy);
      return removableChildRelations.IsNotEmpty();
    }

    protected override IEnumerable<IEntity> GetChildEntities(ContextToken token, ProxyBase proxy, Paging paging, ViewFilter filter = null)
    {
      ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
      IItem item = StorageUtility.GetItemOfEntity(proxy.PrimaryEntity);
      // For each child and relation, the first mapping is skipped when the relation has two or
      // more. Mappings A, B, C are tested as B and C, while a relation with only A tests A. Each
      // mapping's entity type is then looked up as a connection from the parent item to the
      // child's container item or to the child's own item. A hit yields the child and a miss
      // yields null.
      IEnumerable<IEntity> source = from relEnt in GetChildEntitiesWithRelations(token, proxy)
                                    select (relEnt.Entity, relEnt.Relation.Mappings.Count <= 1 ? (IEnumerable<RelationMapping>) relEnt.Relation.Mappings : relEnt.Relation.Mappings.Skip(1)) into ent
                                    select (ent.Item1, ent.Item2.Select((RelationMapping m) => m.EntityTypeString)) into x
                                    from m in x.Item2
                                    select (StorageUtility.GetConnectionItem(item, StorageUtility.GetItemOfEntity(releaseBehaviour.GetElementContainer(x.Item1)), m) != null || StorageUtility.GetConnectionItem(item, StorageUtility.GetItemOfEntity(x.Item1), m) != null) ? x.Item1 : null;
      // The nulls produced for misses are dropped here before Filter applies paging.
      return Filter(source.ExcludeNullValues(), token, paging: paging);
    }

    /// <summary>
    /// A relation counts when its entity key is mapped by the proxy and the relation either has no
    /// role filters or has a filter whose role the user holds and that is not read-only.
    /// </summary>
    private IEnumerable<FacetViewDataSourceBase.EntityWithRelation> GetRemovableChildRelations(ContextToken token, ProxyBase proxy, ProxyBase parent) => from t in GetChildEntitiesWithRelations(token, parent)
                                                                                                                                                         where proxy.IsMappedEntityKey(t.Entity.PrimaryKey) && (t.Relation.RoleFilters.IsEmpty() || t.Relation.RoleFilters.Any((RoleFilter f) => UserUtility.IsInRole(token.User, f.Role) && !f.IsReadOnly))
                                                                                                                                                         select t;
  }
}
