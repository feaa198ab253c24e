#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

#endregion

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  /// <summary>
  ///   FacetView DataSource Base is the common base for IFacetViewDataSource implementations used within FacetViews
  ///   in Generator. Inherit from this class if you want to implement an own IFacetViewDataSource
  /// </summary>    
  public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
  {
    #region Public Methods and Operators

    /// <summary>
    /// Gets the number of elements of a view
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <param name="filter">The ViewFilter</param>        
    /// <returns>returns number of elements of a view</returns>
    internal virtual int GetCountInternal(ContextToken token, ViewFilter filter)
    {
      // In a hierarchical view with ordered relation types, only root types are counted: a
      // relation's parent type qualifies only when no relation has it as child type. Otherwise
      // every element type of the view is used.
      IEnumerable<ElementType> elementTypes =
        this.FacetView.IsHierarchical &&
        this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.IsNotEmpty()
          ? this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.Where(
            r => this.FacetView.FacetType.OrderedHierarchicalElementRelationTypes.All(
              c => c.ChildPrimaryType != r.ParentPrimaryType)).Select(
            e => this.Facet.Type.ElementTypesByPrimaryType[e.ParentPrimaryType])
          : this.FacetView.GetElementTypes();


      // Entity CLR types of all mappings, without duplicates; used only by the unfiltered count
      // call.
      Type[] types = elementTypes.SelectMany(t => t.OrderedMappings).Select(m => m.EntityType).Distinct().ToArray();

      // ContentDefinition may be null, so contentFilters may be null here; the check below relies
      // on IsEmpty treating that case.
      ReadOnlyDictionary<string, TypeRef> contentFilters = this.ContentDefinition?.ContentFilters;

      // An element type is kept when there are no content filters or a filter key matches its name
      // exactly (ordinal, case-sensitive).
      HashSet<string> elementTypeStrings = elementTypes
        .Where(
          e =>
            {
              if (contentFilters.IsEmpty() ||
                  contentFilters.Any(f => StringComparer.Ordinal.Equals(e.Name, f.Key)))
              {
                return true;
              }

              return false;
            })
        .SelectMany(x => x.OrderedMappings.Select(m => m.EntityTypeString)).ToHashSet();

      // May widen the type strings for containers; isVersionContainer decides below whether
      // version containers are counted too.
      elementTypeStrings = this.GetAdjustedContainerTypeStrings(token, elementTypeStrings, out bool isVersionContainer);

      ViewFilter attributeFilters = this.GetAttributeFilters(token, filter);

      // Without a filter the plain count over entity types is used; with a filter the count is
      // restricted to items and diagrams, applies the view ordering, uses -1 as the limit
      // argument, and checks the OpenElement permission per element.
      return filter == null
        ? token.Context.Storage.Count(attributeFilters, CultureInfo.CurrentUICulture, types, elementTypeStrings)
        : token.Context.Storage.Count(this.FacetView.OrderBy, -1,
          StorageUtility.Yield(typeof(IItem), typeof(IDiagram)), elementTypeStrings, attributeFilters, null, null,
          isVersionContainer ? StorageUtility.Yield(ItemKind.ElementContainer, ItemKind.VersionContainer) : null, token, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement);
    }

    /// <summary>
    /// Builds an Or over every Name or Key attribute of the primary mapped entity types, each
    /// matching filterText with Contains. Returns null for a null token or null types.
    /// </summary>
    internal ViewFilter GetFindFilter(ContextToken token, string filterText, IEnumerable<ElementType> types)
    {
      if (token == null)
      {
        return null;
      }

      if (types == null)
      {
        return null;
      }

      IEnumerable<IEntityType> entityTypes = types.Select(t => t.GetPrimaryMappedEntityType(token.Context));
      IEnumerable<string> attributeKeys =
        entityTypes.SelectMany(et =>
          et.OrderedAttributeTypes.Where(a =>
            a.Kind.HasFlag(KindType.Name) || a.Kind.HasFlag(KindType.Key))).Select(tr => tr.Key).Distinct();

      // Duplicate attribute keys were removed above, so each attribute appears once in the Or.
      return new Or(attributeKeys.Select(x => new ViewAttributeFilter(x, filterText, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)));
    }
    #endregion

    #region Methods

    protected bool AddChildRelation(ContextToken token, ProxyBase parent, ProxyBase child, bool executeServiceHooks = false)
    {
      // Both out results are discarded; service hooks run only when the caller asks for them.
      return AddOrRefreshChildRelation(token, parent, child, out bool _, out bool _, false, false, false, executeServiceHooks);
    }

    /// <summary>
    ///   Checks whether the proxy has to be relocated internally (in the data source)
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <param name="proxy">The proxy</param>
    /// <returns>returns true if the proxy's hierarchy position can be changed</returns>
    /// <remarks>
    ///   The permission is undefined for the context free viewentry proxy. In this case no internal permission is needed
    ///   as user might have enough permission to move the proxy within the translation layer.
    /// </remarks>
    protected virtual bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
    {
      // Default denies; derived sources that support relocation override this.
      return false;
    }

    /// <summary>
    ///   Checks whether the IFacetViewDataSource is valid setup, in first place; the minimal prerequisite requirement is the
    ///   existence of the ContextToken.
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <returns>
    ///   [True] if permission is granted; otherwise, [false]
    /// </returns>
    protected virtual bool CanChangeParentValidate(ContextToken token)
    {
      return this.TryValidateToken(token, true, false);
    }

    protected virtual bool CanConsolidateElementTypes(ElementType elementTypeA, ElementType elementTypeB)
    {
      // Two element types merge only when both the facet type name and the key are equal.
      return elementTypeA.FacetType.Name == elementTypeB.FacetType.Name && elementTypeA.Key == elementTypeB.Key;
    }

    protected virtual bool CanConsolidateInternal(ContextToken token, ProxyBase proxy)
    {
      return false;
    }

    /// <summary>
    /// Checks whether the IFacetViewDataSource is valid setup, in first place; the minimal prerequisite requirement is the
    /// existence of the ContextToken.
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <returns>
    /// [True] if permission is granted; otherwise, [false]
    /// </returns>
    protected virtual bool CanConsolidateValidate(ContextToken token)
    {
      return this.TryValidateToken(token, true, false);
    }

    protected virtual bool CanCopyInternal(ContextToken token, ProxyBase proxy)
    {
      return false;
    }

    /// <summary>
    /// Checks whether the IFacetViewDataSource is valid setup, in first place; the minimal prerequisite requirement is the
    /// existence of the ContextToken.
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <returns>
    /// [True] if permission is granted; otherwise, [false]
    /// </returns>
    protected virtual bool CanCopyValidate(ContextToken token)
    {
      return this.TryValidateToken(token, true, false);
    }

    /// <summary>
    /// Architects may always edit. Otherwise the user must be a primary or secondary author; with
    /// no primary author at all, permission falls back to the diagram's authors or is granted.
    /// </summary>
    protected bool CanEditAccordingToAuthorAttributes(ContextToken token, ProxyBase proxy)
    {
      if (token == null || proxy == null)
      {
        return false;
    }

        if (UserUtility.GetRoles(token.User).Contains(Role.Architect))
        {
            return true;
        }

        HashSet<string> allAuthors = new HashSet<string>();
        var relatedEntitiesContext = new RelatedEntitiesContext
        {
            RelationAttribute = "ATX_AUTHOR"
        };

        // Primary authors are gathered first; the secondary list is only read when at least one
        // primary author exists.
        allAuthors.UnionWith(relatedEntitiesContext.Get(token, proxy).Select(p => p.OriginKey));

    if (allAuthors.IsEmpty())
    {
      // An element without an author attribute inherits the author rule of the diagram that
      // defines or holds its shape, checked recursively on the diagram proxy.
      if (proxy.ElementType == null ||
          proxy.PrimaryEntity.GetAttribute("ATX_AUTHOR", CultureInfo.InvariantCulture) == null)
            {
                var diagram = (proxy.DefiningShape ?? proxy.HierarchicalShape)?.Diagram;
                ProxyBase diagramProxy = diagram != null
                    ? ProxyBase.Get(token.Context, diagram, null)
                    : null;
                if (diagramProxy != null)
                {
                    return this.CanEditAccordingToAuthorAttributes(token, diagramProxy);
                }
            }

            // No primary authors and no diagram to defer to means nobody is excluded, so editing
            // is allowed.
            return true;
        }

        relatedEntitiesContext.RelationAttribute = "ATX_SECONDARY_AUTHORS";
        allAuthors.UnionWith(relatedEntitiesContext.Get(token, proxy).Select(p => p.OriginKey));

        // Authors are compared by OriginKey of the user.
        if (allAuthors.Contains(token.User.OriginKey))
        {
            return true;
    }

    // Non-authors get a last chance through the derived-class hook, which denies by default.
    return this.CanEditAccordingToAuthorAttributesInternal(token, proxy);
  }

    protected virtual bool CanEditAccordingToAuthorAttributesInternal(ContextToken token, ProxyBase proxy)
    {
      return false;
    }

    protected virtual bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
    {
      return false;
    }

    /// <summary>
    /// Checks whether the IFacetViewDataSource is valid setup, in first place; the minimal prerequisite requirement is the
    /// existence of the ContextToken.
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <returns>
    /// [True] if permission is granted; otherwise, [false]
    /// </returns>
    protected virtual bool CanInsertValidate(ContextToken token)
    {
      return this.TryValidateToken(token, true, false);
    }

    /// <summary>
    ///   Checks whether the proxy has to be shifted position internally (in the data source)
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <param name="proxy">The proxy</param>
    /// <param name="moveAction">move action: up or down</param>
    /// <returns>returns true if the proxy's hierarchy position can be changed</returns>
    /// <remarks>
    ///   The permission is undefined for the context free viewentry proxy. In this case no internal permission is needed
    ///   as user might have enough permission to move the proxy within the translation layer.
    /// </remarks>
    protected virtual bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
    {
      return false;
    }

    /// <summary>
    /// Checks whether the IFacetViewDataSource is valid setup, in first place; the minimal prerequisite requirement is the
    /// existence of the ContextToken.
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <returns>
    /// [True] if permission is granted; otherwise, [false]
    /// </returns>
    protected virtual bool CanMoveValidate(ContextToken token)
    {
      return this.TryValidateToken(token, true, false);
    }

    protected virtual bool CanNavigateInternal(ContextToken token, ProxyBase proxy)
    {
      return true;
    }

    /// <summary>
    ///   Checks whether the proxy has to be removed physically (from the model) internally (in the data source)
    /// </summary> 
    /// <param name="token">The Context Token</param>
    /// <param name="proxy">The proxy</param>
    /// <returns>returns true if the proxy has to be removed physically (from the model) internally</returns>
    protected virtual bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
    {
      // Returns false to deny; null means no objection here, leaving the decision to the caller.
      if (!PermissionHelper.IsPermitted(token, proxy?.PrimaryEntity, PermissionType.DeleteElement))
      {
        return false;
      }

      // Architectural elements need an extra right: the dedicated permission when that feature is
      // active, otherwise the Architect role.
      if (proxy?.ElementType?.IsArchitectural == true)
      {
        if (token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
        {
          if (!PermissionHelper.IsPermitted(token, proxy?.PrimaryEntity,
            PermissionType.DeleteArchitecturalElement))
          {
            return false;
          }
        }
        else if (!UserUtility.IsInRole(token.User, Role.Architect))
        {
          return false;
        }
      }

      // Architects pass even when the author rule denies them.
      if (!this.CanEditAccordingToAuthorAttributes(token, proxy) &&
          !UserUtility.IsInRole(token.User, Role.Architect))
      {
        return false;
      }

      return null;
    }

    /// <summary>
    /// Checks whether the IFacetViewDataSource is valid setup, in first place; the minimal prerequisite requirement is the
    /// existence of the ContextToken.
    /// </summary>
    /// <param name="token">The Context Token</param>
    /// <returns>
    /// [True] if permission is granted; otherwise, [false]
    /// </returns>
    protected virtual bool CanRemoveValidate(ContextToken token)
    {
      return this.TryValidateToken(token, true, false);
    }

    protected bool ChangeParentForContainerShapeMappedRelation(ProxyBase parent, ProxyBase child, ProxyBase newParent, HierarchicalElementRelationType relationType)
    {
      ReleaseCycleBehaviourBase releaseBehaviour = this.Context.Behaviours.ReleaseBehaviour;
      IItem childItem = releaseBehaviour.GetElementContainer(child.PrimaryEntity);
      IDiagram newParentDiagram = newParent.GetMappedDiagram();

      // New shapes are stacked above all existing ones; an empty diagram starts at 1, e.g.
      // existing z-indices 2 and 7 give 8, then 9 for the next shape.
      IEnumerable<int> zValues = newParentDiagram.GetShapes().Select(s => s.ZIndex);
      int nextZIndex = zValues.IsEmpty() ? 1 : zValues.Max() + 1;

      IShapeType newShapeType = this.Context.Method.GetShapeType(relationType.PrimaryMapping.EntityTypeString);
      if (newShapeType == null) return false;

      // Only shapes of the child's container that use the relation's shape type are moved.
      List<IShape> relatedShapes = parent.GetMappedDiagram()
        .GetShapes().Where(s => s.Item.PrimaryKey.Equals(childItem.PrimaryKey) && relationType.PrimaryMapping.EntityTypeString.Equals(s.Type)).ToList();
      foreach (IShape shape in relatedShapes)
      {
        // Corona shapes are captured before the shape is detached so they can follow it to the new
        // diagram.
        List<IShape> coronaShapes = shape.GetCoronaShapes().ToList();
        shape.DeleteAndHealStructureBuildingConnections();
        shape.Diagram = newParentDiagram;
        shape.ZIndex = nextZIndex++;
        // Shape type changes only when the target relation uses another type; the shape is then
        // reinitialized from that type.
        if (shape.Type != newShapeType.Key)
        {
          shape.Type = newShapeType.Key;
          this.Context.Method.SetShapeFromShapeType(shape, null);
        }

        foreach (IShape coronaShape in coronaShapes)
        {
          coronaShape.Diagram = newParentDiagram;
        }
      }

      return true;
    }
    #endregion

    protected virtual bool ChangeParentInternal(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
    {
      ProxyBase child = proxy;

      // Refuse moves that would place an element beneath itself or its descendants, creating a
      // cycle.
      IEnumerable<ProxyBase> rootPath = this.GetRootPath(token, newParentProxy);
      if (rootPath.Any(p => p == child))
      {
        return false;
      }

      if (!IsValidHierarchicalRelation(token.FacetView, newParentProxy, child))
      {
        return false;
      }

      // Moving to the current parent is treated as a failure, not a no-op success.
      ProxyBase parent = this.GetParentProxy(token, child);
      if (parent == newParentProxy)
      {
        return false;
      }

      // An element without a parent just gains the new relation; nothing has to be removed.
      if (parent == null)
      {
        return this.AddChildRelation(token, newParentProxy, child);
      }

      HierarchicalElementRelationType newParentRelation =
        this.GetHierarchicalRelationType(newParentProxy, child);
      if (newParentRelation == null || newParentRelation.PrimaryMapping == null)
      {
        return false;
      }

      HierarchicalElementRelationType currentRelationType = this.GetHierarchicalRelationType(parent, child);
      if (currentRelationType == null || currentRelationType.PrimaryMapping == null)
      {
        return false;
      }

      // When the old and new relations are stored differently, the old one is removed and a new
      // one added instead of being rewritten in place; if the removal fails nothing is added.
      if (currentRelationType.PrimaryMapping.Type != newParentRelation.PrimaryMapping.Type)
      {
        //remove relation to old parent
        if (!this.RemoveChildRelation(token, parent, child))
        {
          return false;
        }

        //add relation to new parent
        return this.AddChildRelation(token, newParentProxy, child, true);
      }

      ApplicationLayerStorage storage = this.Context.Storage;
      IMethod method = this.Context.Method;
      ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

      string hierarchyName = this.GetHierarchyName(token);
      IEntity hierarchyEntity = null;
      IEntity relatedEntity = null;
      // All storage changes below run in one transaction; every early return leaves before Commit,
      // so partial changes are not committed.
      using (TransactionScope scope = new TransactionScope(storage))
      {
        switch (currentRelationType.PrimaryMapping.Type)
        {
          case RelationMappingType.ContainerToItemConnection:
            IItem parentItem = releaseBehaviour.GetElementContainer(parent.PrimaryEntity);
            IItem newParentItem = releaseBehaviour.GetElementContainer(newParentProxy.PrimaryEntity);
            hierarchyEntity = newParentItem;
            relatedEntity = child.PrimaryEntity;
            if (!ChangeParentForItemMappedRelation(parentItem, child.GetMappedItem(), newParentItem,
              currentRelationType))
            {
              return false;
            }

            break;

          // Here the relation points from item to container, so parent and new parent supply the
          // item side and the child supplies the container.
          case RelationMappingType.ItemToContainerConnection:
            IItem childItem = parent.GetMappedItem();
            IItem newChildItem = newParentProxy.GetMappedItem();
            IItem newContainer = releaseBehaviour.GetElementContainer(child.PrimaryEntity);
            hierarchyEntity = newParentProxy.PrimaryEntity;
            relatedEntity = newContainer;
            if (!ChangeParentForItemMappedRelation(childItem, newContainer, newChildItem,
              currentRelationType))
            {
              return false;
            }

            break;

          case RelationMappingType.ContainerToContainerConnection:
            //in this case we have to delete the old relation and create a new one in the new container
            IItem oldContainer = releaseBehaviour.GetElementContainer(parent.PrimaryEntity);
            IItem movedContainer = releaseBehaviour.GetElementContainer(child.PrimaryEntity);
            IItem newTargetContainer = releaseBehaviour.GetElementContainer(newParentProxy.PrimaryEntity);
            hierarchyEntity = newTargetContainer;
            relatedEntity = movedContainer;
            if (!ChangeParentForItemMappedRelation(oldContainer, movedContainer, newTargetContainer,
              currentRelationType))
            {
              return false;
            }

            break;

          case RelationMappingType.Item:
            //in this case we have to delete the old relation (stored as item) and create a new one as well with an item
            IItem oldTargetItem = parent.GetMappedItem();
            IItem childTargetItem = child.GetMappedItem();
            IItem newTargetItem = newParentProxy.GetMappedItem();
            hierarchyEntity = newParentProxy.PrimaryEntity;
            relatedEntity = child.PrimaryEntity;
            if (!ChangeParentForItemMappedRelation(oldTargetItem, childTargetItem, newTargetItem,
              currentRelationType))
            {
              return false;
            }

            break;

          // Shapes are moved from the parent's diagram to the new parent's diagram, following the
          // same rules as ChangeParentForContainerShapeMappedRelation.
          case RelationMappingType.Shape:
            {
              IDiagram targetDiagram = parent.GetMappedDiagram();
              if (targetDiagram == null)
              {
                return false;
              }

              // A child mapped to a diagram is matched through the diagram's linked object item.
              IItem childShapeItem = child.GetMappedItem() ?? child.GetMappedDiagram()?.GetLinkedObjectItem();
              if (childShapeItem == null)
              {
                return false;
              }

              IDiagram newTargetDiagram = newParentProxy.GetMappedDiagram();
              if (newTargetDiagram == null)
              {
                return false;
              }

              IEnumerable<int> zValues = newTargetDiagram.GetShapes().Select(s => s.ZIndex);
              int nextZIndex = zValues.IsEmpty() ? 1 : zValues.Max() + 1;

              IShapeType newShapeType =
                method.GetShapeType(newParentRelation.PrimaryMapping.EntityTypeString);
              if (newShapeType == null) return false;

              List<IShape> relatedShapes = targetDiagram.GetShapes().Where(s =>
                s.Item.PrimaryKey.Equals(childShapeItem.PrimaryKey) &&
                currentRelationType.PrimaryMapping.EntityTypeString.Equals(s.Type)).ToList();
              foreach (IShape shape in relatedShapes)
              {
                List<IShape> coronaShapes = shape.GetCoronaShapes().ToList();
                shape.DeleteAndHealStructureBuildingConnections();
                shape.Diagram = newTargetDiagram;
                shape.ZIndex = nextZIndex++;
                if (shape.Type != newShapeType.Key)
                {
                  shape.Type = newShapeType.Key;
                  method.SetShapeFromShapeType(shape, null);
                }

                foreach (IShape coronaShape in coronaShapes)
                {
                  coronaShape.Diagram = newTargetDiagram;
                }
              }

              hierarchyEntity = newParentProxy.PrimaryEntity;
              relatedEntity = child.PrimaryEntity;
              break;
            }

          case RelationMappingType.ContainerShape:
            hierarchyEntity = newParentProxy.PrimaryEntity;
            relatedEntity = releaseBehaviour.GetElementContainer(child.PrimaryEntity);
            if (!this.ChangeParentForContainerShapeMappedRelation(parent, child, newParentProxy, newParentRelation))
            {
              return false;
            }

            break;

          // Link relations are rewritten by unlinking from the old parent and linking to the new
          // one; the hierarchy record is set only when the new parent has the right kind.
          case RelationMappingType.Link:
            IDiagram diagram = child.PrimaryEntity as IDiagram;
            if (diagram != null)
            {
              IItem oldItem = parent.PrimaryEntity as IItem;
              oldItem?.RemoveLinkedDiagram(diagram);

              IItem newItem = newParentProxy.PrimaryEntity as IItem;
              if (newItem != null)
              {
                hierarchyEntity = newParentProxy.PrimaryEntity;
                relatedEntity = child.PrimaryEntity;
                newItem.AddLinkedDiagram(diagram);
              }
            }
            else
            {
              IItem item = child.PrimaryEntity as IItem;
              if (item != null)
              {
                IDiagram oldDiagram = parent.PrimaryEntity as IDiagram;
                oldDiagram?.RemoveLinkedItem(item);

                IDiagram newDiagram = newParentProxy.PrimaryEntity as IDiagram;
                if (newDiagram != null)
                {
                  hierarchyEntity = newParentProxy.PrimaryEntity;
                  relatedEntity = child.PrimaryEntity;
                  newDiagram.AddLinkedItem(item);
                }
              }
            }

            break;

          // The child's old relation attribute is cleared and the child then receives the new
          // parent's id under the new relation's attribute name.
          case RelationMappingType.Attribute:
            //delete the old relation if there is any
            child.SetAttributeValue(currentRelationType.PrimaryMapping.EntityTypeString,
              CultureInfo.InvariantCulture, null);

            //create the new relation
            child.SetAttributeValue(newParentRelation.PrimaryMapping.EntityTypeString, CultureInfo.InvariantCulture,
              newParentProxy.Id);

            hierarchyEntity = newParentProxy.PrimaryEntity;
            relatedEntity = child.PrimaryEntity;
            break;
        }

        // If no branch set relatedEntity, e.g. a link whose new parent has the wrong kind, the
        // stored hierarchy is left unchanged.
        if (relatedEntity != null)
        {
          storage.UpdateHierarchy(hierarchyEntity, relatedEntity, hierarchyName);
        }

        // Places the child in the ordering of its new siblings within the same transaction.
        if (this.IsHierarchical && newParentProxy != null && child != null)
        {
          EntityHelper.SetOrderingAttribute(token, newParentProxy, child);
        }

        scope.Commit();
      }

      // Parents might have changed; reload the proxies of both parents
      token.FacetView.DataSource.GetProxies(token, newParentProxy);
      // Both parents are reloaded after the commit so the view shows the child under its new
      // parent only.
      token.FacetView.DataSource.GetProxies(token, parent);

      return true;
    }

    protected virtual bool ChangeParentValidate(ContextToken token)
    {
      return this.TryValidateToken(token, true, false);
    }
  }
}
