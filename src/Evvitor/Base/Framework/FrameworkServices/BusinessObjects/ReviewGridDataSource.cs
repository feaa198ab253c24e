/*
 * Lists, for the review grid, the entities whose ATX_REVIEWER attribute contains the current
 * user's origin key. It picks element types, which are the root types of the hierarchy or
 * otherwise the view's types. Only types whose entity type equals their release cycle's version
 * type are kept. Storage is then searched for items and diagrams with the reviewer filter combined
 * with the caller's filter. Users in the Viewer and Access roles do not see expired entities.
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
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class ReviewGridDataSource : GridDataSource
  {
    public ReviewGridDataSource(SettingsBase settings) : base(settings)
    {
    }

    public override bool MapToEditorMode => true;

    protected override ViewFilter GetAttributeFilters(ContextToken token, ViewFilter filter)
    {
      ViewFilter attributeFilters = base.GetAttributeFilters(token, filter);
      // The filters are combined with And, so the base filters still apply and only entities that
      // name this user as reviewer pass.
      var viewAttributeFilter = new ViewAttributeFilter("ATX_REVIEWER", token.User.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Contains);
      return new And(attributeFilters, viewAttributeFilter);
    }

    protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
    {
      ReleaseCycleBehaviourBase releaseBehaviour = token.Context?.Behaviours?.ReleaseBehaviour;
      if (releaseBehaviour == null)
        return Enumerable.Empty<ProxyBase>();
      // In a hierarchy, roots are parent types that never appear as a child type. With relations
      // A→B and B→C only A qualifies, and it is mapped through the facet's element types by
      // primary type.
      IEnumerable<ElementType> source = FacetView.IsHierarchical && FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty()
        ? FacetView.FacetType.OrderedHierarchicalElementRelationTypes
            .Where((HierarchicalElementRelationType r) => !FacetView.FacetType.OrderedHierarchicalElementRelationTypes.Any((HierarchicalElementRelationType c) => c.ChildPrimaryType == r.ParentPrimaryType))
            .Select((HierarchicalElementRelationType e) => Facet.Type.ElementTypesByPrimaryType[e.ParentPrimaryType])
        : FacetView.GetElementTypes();
      List<string> list = source.Select((ElementType t) => t.PrimaryMapping.EntityTypeString).ToList();
      if (paging != null)
        paging.SelectedEntity = null;
      // Iterates over a copy because the list shrinks inside the loop.
      foreach (string entityType in list.ToList())
      {
        ReleaseCycleElementType releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(entityType);
        if (releaseCycleElementType == null || entityType != releaseCycleElementType.VersionType)
          list.Remove(entityType);
      }
      // The caller's sorting is used when it has entries; otherwise the view's ordering applies.
      IEnumerable<IEntity> entities = StorageFindEntitiesUtility.FindEntities(token.Context.Storage, sorting.IsNotEmpty() ? sorting : FacetView.OrderBy, -1, StorageUtility.Yield(typeof(IItem), typeof(IDiagram)), list, GetAttributeFilters(token, filter), (CultureInfo)null, paging, (IEnumerable<ItemKind>)null, token, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement);
      // Expired entities become null for the Viewer and Access roles and are dropped on the next
      // line.
      IEnumerable<ProxyBase> source2 = entities.Select((IEntity c) => (CommonUtility.In<Role>(token.Role, new Role[2] { Role.Viewer, Role.Access }) && releaseBehaviour.IsInStateExpired(c)) ? null : ProxyBase.Get(token.Context, c));
      return source2.ExcludeNullValues();
    }
  }
}
