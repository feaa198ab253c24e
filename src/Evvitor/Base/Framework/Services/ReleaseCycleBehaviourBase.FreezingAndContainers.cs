/*
 * Gathers, rewires and checks the release-cycle neighbourhood of diagrams and items.
 * FindAllFreezableEntities and GetAssociatedContainersWithoutReleasedVersions walk a diagram, its
 * association diagram and the child diagrams of its shapes. They share one set of visited primary
 * keys so that cycles between diagrams and items end. FixateCoronaObjects swaps associated items
 * for their latest released version (freeze) or their element container (thaw). It does this
 * either on diagram shapes or on two-hop connections of an item. The check methods fill a
 * caller-supplied set up to maxResults and return true only when nothing was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.Services {

  public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
{
    /// <summary>
    /// Returns the freezable entities reachable from a diagram or item, recursing through
    /// association diagrams and child diagrams; callers normally omit visitedEntities so a fresh
    /// set is created per top-level call.
    /// </summary>
    public IEnumerable<IEntity> FindAllFreezableEntities(IEntity entity, HashSet<IPrimaryKey> visitedEntities = null) {
      if (entity == null) {
        return Enumerable.Empty<IEntity>();
      }
      
      var allEntities = new List<IEntity>();
      visitedEntities = visitedEntities ?? new HashSet<IPrimaryKey>();
      // A key already seen yields an empty list, which is what stops the recursion on cyclic
      // diagram and item links.
      if (visitedEntities.Contains(entity.PrimaryKey)) {
        return allEntities;
      }

      visitedEntities.Add(entity.PrimaryKey);
      if (entity is IDiagram diagram) {
        var allDiagrams = StorageUtility.Yield(entity, diagram.GetAssociationDiagram()).ToList();
        // These origin keys limit, further down, which connected shapes count: only shapes lying
        // on this diagram or its association diagram.
        var entityOriginKeys = allDiagrams.Select(e => e.OriginKey).ToHashSet();
        var freezableContainer = GetElementContainer(entity);
        // Besides returning shapes, this lambda recursively adds the freezable entities of each
        // shape's child association diagram to allEntities; it runs lazily, while the foreach
        // below enumerates objectShapes.
        Func<IEntity, IEnumerable<IShape>> shapeGetter = e => {
          var result = new List<IShape>();
          switch (e) {
            case IDiagram d:
              // On an association diagram the centre shape is skipped, so the walk does not loop
              // back to the item the diagram belongs to.
              result.AddRange(d.IsAssociationDiagram()
                ? d.GetShapes().Where(s => !s.IsCenterShape())
                : d.GetShapes());
              break;
          }

          foreach (var shape in result) {
            allEntities.AddRange(FindAllFreezableEntities(shape.GetChildDiagram(null, Context, GetCurrentUser())?.GetAssociationDiagram(), visitedEntities));
          }

          return result;
        };
        // Diagrams sharing an origin key are read only once; interface shapes pass the filter only
        // when their item is itself freezable.
        var objectShapes = allDiagrams.DistinctBy(e => e.OriginKey)
          .SelectMany(e => shapeGetter(e)).Where(s => s.Item.IsObjectItem() &&
            (!s.IsInterfaceShape() || IsFreezableType(s.Item)));
        foreach (var shape in objectShapes) {
          if (IsFreezableType(shape.Item)) {
            allEntities.Add(shape.Item);
          }

          // The shape of the diagram's own element container is collected but not descended into.
          if (shape.Item.OriginKey == freezableContainer?.OriginKey) {
            continue;
          }
          var elementDiagram = shape.GetChildDiagram(null, Context, GetCurrentUser());
          if (elementDiagram == null || shape.IsInterfaceShape()) {
            continue;
          }

          // Recursing into a child diagram that is this same entity would only hit the visited
          // check, so it is skipped directly.
          if (!entity.PrimaryKey.Equals(elementDiagram.PrimaryKey)) {
            allEntities.AddRange(FindAllFreezableEntities(elementDiagram, visitedEntities));
          }
        }

        // The items whose connections are inspected are the element container if there is one,
        // otherwise the proxy's secondary items, otherwise none.
        var items = freezableContainer?.YieldThis() ?? ProxyBase.Get(Context, entity)?.SecondaryEntities.OfType<IItem>() ?? Enumerable.Empty<IItem>();
        // Adds items connected to those items' shapes on this diagram pair, but only ones not yet
        // visited and of a freezable type.
        allEntities.AddRange(items.SelectMany(i => i.GetShapes().SelectMany(s => s.GetConnectedShapes().Where(c => entityOriginKeys.Contains(c.Diagram.OriginKey)))).Select(s => s.Item).Where(i => !visitedEntities.Contains(i.PrimaryKey) && IsFreezableType(i)));
      }

      if (entity is IItem item) {
        if (IsFreezableType(entity)) {
          allEntities.Add(entity);
        }

        var associationDiagram = item.GetAssociationDiagram();
        if (associationDiagram != null) {
          allEntities.AddRange(FindAllFreezableEntities(associationDiagram, visitedEntities));
        }
      }

      // Recursion can add the same element more than once; only the first entity per origin key is
      // kept.
      return allEntities.DistinctBy(e => e.OriginKey);
    }

    /// <summary>
    /// Starts the lookup with an empty visited set for each call.
    /// </summary>
    public IEntity FindVersionEntity(IEntity entity) => FindVersionEntity(entity, new HashSet<IPrimaryKey>());

    /// <summary>
    /// The users who work on the element: the process owners of its versions that are in one of
    /// the given states, or in process when no state is given. Each user is returned once.
    /// </summary>
    public IEnumerable<IUser> FindInProcessDownloaders(IEntity entity, IEnumerable<string> states) {
      // A null or empty state list falls back to the single in-process state.
      var inStates = states != null && states.IsNotEmpty() ? states : StateInProcess.YieldThis();
      return GetVersionEntities(entity, Role.Editor, GetCurrentUser())
        .Where(v => IsInStates(v, inStates))
        .SelectMany(v => v.ResolveUsers(AttributeProcessOwner.YieldThis()))
        .DistinctBy(u => u.OriginKey);
    }

    /// <summary>
    /// Freeze replaces each affected item with its latest released version and Thaw with its
    /// element container; diagrams change shapes, items change connections.
    /// </summary>
    public void FixateCoronaObjects(IEntity entity, IUser user, FixateMode mode) {
      if (entity is IDiagram diagram) {
        // The association diagram may be null here; ExcludeNullValues below drops it before shapes
        // are read.
        var toBeFixated = new HashSet<IEntity> {
          entity,
          diagram.GetAssociationDiagram()
        };
        var proxy = ProxyBase.Get(Context, entity);
        toBeFixated.Add(proxy.PrimaryEntity);
        toBeFixated.UnionWith(proxy.SecondaryEntities);
        Func<IEntity, IEnumerable<IShape>> shapeGetter = e => {
          IEnumerable<IShape> result = Enumerable.Empty<IShape>();
          switch (e) {
            case IDiagram d:
              result = d.GetShapes();
              break;
          }

          return result.Where(s => IsFreezableType(s.Item)).Distinct();
        };
        var shapes = toBeFixated.ExcludeNullValues().DistinctBy(e => e.OriginKey)
          .SelectMany(e => shapeGetter(e)).DistinctBy(s => s.OriginKey);
        var replacements = new Dictionary<IShape, IItem>();
        // Any mode other than Freeze or Thaw leaves replacement null, so the shape is skipped.
        foreach (var shape in shapes) {
          IItem replacement = null;
          switch (mode) {
            case FixateMode.Freeze:
              replacement = GetLatestReleasedVersionEntity(shape.Item, Role.Editor, user) as IItem;
              break;
            case FixateMode.Thaw:
              replacement = GetElementContainer(shape.Item);
              break;
          }

          if (replacement == null) {
            continue;
          }
          replacements[shape] = replacement;
        }

        // All shape replacements are applied in one call after the whole map is built.
        ReplaceCoronaObjects(replacements);
      } else {
        if (entity is IItem item1) {
          var type = GetReleaseCycleElementType(item1);
          if (type == null) {
            return;
          }

          // Each corona-like type pairs a connection type with a connected type; with no pairs
          // there is nothing to rewire.
          var types = type.CoronaLikeTypes;
          if (types.IsEmpty()) {
            return;
          }

          #region local func
          IItem CreateReplacement(IItem toBeReplaced) {
            IItem replacement = null;
            switch (mode) {
              case FixateMode.Freeze:
                replacement = GetLatestReleasedVersionEntity(toBeReplaced, Role.Editor, user) as IItem;
                break;
              case FixateMode.Thaw:
                replacement = GetElementContainer(toBeReplaced);
                break;
            }

            if (replacement == null) {
              return null;
            }

            // A replacement equal to the current item would only remove and re-add it, so it is
            // treated as no replacement.
            if (replacement.PrimaryKey.Equals(toBeReplaced.PrimaryKey)) {
              return null;
            }

            return replacement;
          }
          #endregion

          // Connections are followed two hops: the item's source items of the connection types,
          // then their source items of the connected types.
          var sourceItems = item1.GetSourceItems(types.Select(t => t.ConnectionType).Distinct());
          foreach (var sourceItem in sourceItems) {
            foreach (var associatedItem in sourceItem.GetSourceItems(types.Select(t => t.ConnectedType).Distinct())) {
              // The two queries filter each type independently, so the pair is checked again: with
              // pairs (A,X) and (B,Y), an A item reached through a Y item is rejected.
              if (!types.Contains(new CxnType(sourceItem.Type, associatedItem.Type))) {
                continue;
              }

              var replacement = CreateReplacement(associatedItem);
              if (replacement == null) {
                continue;
              }

              // The old item is removed before the replacement is added, so the connection item
              // keeps one link per position.
              sourceItem.RemoveSourceItem(associatedItem);
              sourceItem.AddSourceItem(replacement);
            }
          }

          // Same two-hop rewiring as above, along target links instead of source links.
          var targetItems = item1.GetTargetItems(types.Select(t => t.ConnectionType).Distinct());
          foreach (var targetItem in targetItems) {
            foreach (var associatedItem in targetItem.GetTargetItems(types.Select(t => t.ConnectedType).Distinct())) {
              if (!types.Contains(new CxnType(targetItem.Type, associatedItem.Type))) {
                continue;
              }

              var replacement = CreateReplacement(associatedItem);
              if (replacement == null) {
                continue;
              }

              targetItem.RemoveTargetItem(associatedItem);
              targetItem.AddTargetItem(replacement);
            }
          }
        }
      }
    } 

    /// <summary>
    /// Returns true when no associated container lacks a released version; findings go into
    /// containersWithoutReleasedVersions, and the walk stops once it holds maxResults entries.
    /// </summary>
    public virtual bool GetAssociatedContainersWithoutReleasedVersions(IEntity entity, HashSet<Tuple<IEntityType, IEntity, string>> containersWithoutReleasedVersions = null, int maxResults = 1, HashSet<IPrimaryKey> visitedEntities = null) {
      if (entity == null) {
        return false;
      }
      
      containersWithoutReleasedVersions = containersWithoutReleasedVersions ?? new HashSet<Tuple<IEntityType, IEntity, string>>();
      // With the default maxResults of 1, a single earlier finding makes every further call return
      // false at once.
      if (containersWithoutReleasedVersions.Count >= maxResults) {
        return false;
      }

      visitedEntities = visitedEntities ?? new HashSet<IPrimaryKey>();
      if (visitedEntities.Contains(entity.PrimaryKey)) {
        // Revisiting an entity adds nothing and reports only what is known so far.
        return containersWithoutReleasedVersions.IsEmpty();
      }

      visitedEntities.Add(entity.PrimaryKey);
      var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
      // Returns false once the result cap is reached, which the callers below turn into an
      // immediate false for the whole method.
      bool ValidateItem(IItem assoItem) {
        if (IsUnderReleaseManagement(assoItem)) {
          // The version container is preferred; the element container is used only when there is
          // none.
          var container = GetVersionContainer(assoItem) ?? GetElementContainer(assoItem);
          if (container != null) {
            var type = method.FindEntityType(assoItem);
            // A container without a released version origin key counts as having no released
            // version.
            if (container.GetAttributeValue<string>("application/x-attribute.release-cycle.version-originkey-released") == null) {
              // The recorded entry names the associated item, its entity type and the name of its
              // naming attribute type, not the container itself.
              containersWithoutReleasedVersions.Add(Tuple.Create(type, (IEntity)assoItem, type.GetNamingAttributeType()?.Name));
            }

            if (containersWithoutReleasedVersions.Count >= maxResults) {
              return false;
            }
          }
        }

        return true;
      }

      if (entity is IDiagram diagram) {
        var allDiagrams = StorageUtility.Yield(entity, diagram.GetAssociationDiagram()).ToList();
        var entityOriginKeys = allDiagrams.Select(e => e.OriginKey).ToHashSet();
        var freezableContainer = GetElementContainer(entity);
        Func<IEntity, IEnumerable<IShape>> shapeGetter = e => {
          switch (e) {
            case IDiagram d:
              return d.GetShapes();
            default:
              return Enumerable.Empty<IShape>();
          }
        };
        var objectShapes = allDiagrams.DistinctBy(e => e.OriginKey)
          .SelectMany(e => shapeGetter(e)).Where(s => s.Item.IsObjectItem());
        foreach (var shape in objectShapes) {
          // The diagram's own element container and the item the diagram belongs to are not
          // checked against themselves.
          if (shape.Item.OriginKey == freezableContainer?.OriginKey) {
            continue;
          }

          if (diagram.GetItemOfEntity().Equals(shape.Item)) {
            continue;
          }

          if (!ValidateItem(shape.Item)) {
            return false;
          }
        }

        var items = freezableContainer?.YieldThis() ?? ProxyBase.Get(Context, entity)?.SecondaryEntities.OfType<IItem>() ?? Enumerable.Empty<IItem>();
        // Only corona objects connected to the container's shapes on this diagram pair are
        // checked.
        foreach (var item in items.SelectMany(i => i.GetShapes().SelectMany(s => s.GetConnectedShapes().Where(c => entityOriginKeys.Contains(c.Diagram.OriginKey) && c.IsCoronaObject())))) {
          if (!ValidateItem(item.Item)) {
            return false;
          }
        }
      } else {
        if (entity is IItem item) {
          var associationDiagram = item.GetAssociationDiagram();
          if (associationDiagram != null) {
            // The recursive result is ignored; its findings land in the shared set and are
            // reflected in the final IsEmpty check.
            GetAssociatedContainersWithoutReleasedVersions(associationDiagram, containersWithoutReleasedVersions, maxResults, visitedEntities);
          }

          var types = GetReleaseCycleElementType(item)?.CoronaLikeTypes;
          if (types != null && types.IsNotEmpty()) {
            var sourceItems = item.GetSourceItems(types.Select(t => t.ConnectionType).Distinct());
            foreach (var sourceItem in sourceItems) {
              foreach (var associatedItem in sourceItem.GetSourceItems(types.Select(t => t.ConnectedType).Distinct())) {
                // Same two-hop pair matching as in FixateCoronaObjects, checking instead of
                // replacing.
                if (types.Contains(new CxnType(sourceItem.Type, associatedItem.Type))) {
                  if (!ValidateItem(associatedItem)) {
                    return false;
                  }
                }
              }
            }

            var targetItems = item.GetTargetItems(types.Select(t => t.ConnectionType).Distinct());
            foreach (var targetItem in targetItems) {
              foreach (var associatedItem in targetItem.GetTargetItems(types.Select(t => t.ConnectedType).Distinct())) {
                if (types.Contains(new CxnType(targetItem.Type, associatedItem.Type))) {
                  if (!ValidateItem(associatedItem)) {
                    return false;
                  }
                }
              }
            }            
          }
        }        
      }

      return containersWithoutReleasedVersions.IsEmpty();
    }

    /// <summary>
    /// Returns true when no obsolete container is found among the entity's relations and, for a
    /// diagram, among its non-connection shapes; stops at maxResults entries.
    /// </summary>
    public virtual bool GetAssociatedObsoleteContainers(IEntity entity, HashSet<Tuple<IEntityType, IEntity, string>> obsoleteContainers = null, int maxResults = 1) {
      if (entity == null) {
        return false;
      }

      var proxy = ProxyBase.Get(Context, entity);
      // The detail-view token supplies the user for whom obsolescence is judged.
      var token = ContextToken.CreateDetailViewContextToken(proxy, UserService, proxy.PrimaryEntityType.InheritanceHierarchy);
      var user = token.User;
      obsoleteContainers = obsoleteContainers ?? new HashSet<Tuple<IEntityType, IEntity, string>>();
      CheckRelationsForObsoleteContainers(obsoleteContainers, maxResults, proxy, token, user);

      if (obsoleteContainers.Count >= maxResults) {
        return false;
      }

      if (proxy.PrimaryEntity is IDiagram diagram) {
        // Connection shapes and shapes without an item are skipped.
        foreach (var p in diagram.GetShapes().Where(x => x.Item != null && x.Item?.Kind != ItemKind.CXN).Select(x => ProxyBase.Get(Context, x))) {
          if (CheckProxyForObsolete(p, user, out var entity1)) {
            IEntityType type = Context.Method.FindEntityType(entity1.Type);
            // If the entity type is not found, the naming attribute name is stored as null.
            obsoleteContainers.Add(Tuple.Create(type, entity1, type?.GetNamingAttributeType()?.Name));
          }

          if (obsoleteContainers.Count >= maxResults) {
            return false;
          }
        }
      }

      return obsoleteContainers.IsEmpty();
    }

    /// <summary>
    /// Falls back to the shape's own origin key when it has no base-shape-key attribute; a null
    /// shape gives null.
    /// </summary>
    public string GetBaseShapeKey(IShape shape) => shape?.GetAttributeValue<string>("application/x-attribute.release-cycle.base-shape-key") ?? shape?.OriginKey;

    public IEntity GetComparisonBaseEntity(IEntity entity, ContextToken token) {
      if (entity == null) {
        return null;
      }

      if (token == null) {
        return null;
      }

      var proxy = token.FacetView.DataSource.GetProxy(token, entity.OriginKey);
      if (proxy == null) {
        return null;
      }

      // For Access and Viewer roles, an entity hidden in viewer mode has no comparison base.
      if (token.Role.In(new[] { Role.Access, Role.Viewer })) {
        if (!IsVisibleInViewerModeIfUnderReleaseManagement(token, proxy)) {
          return null;
        }
      }

      // Picks the last match in the order GetVersionEntities returns: either a lower version in
      // the released state category, or an expired version with minor number 0; the entity itself
      // never qualifies.
      return GetVersionEntities(entity, token.Role, token.User).LastOrDefault(v => (GetVersion(v) < GetVersion(entity) && IsInStateCategoryReleased(v) && v.OriginKey != entity.OriginKey) ||
                                                                                                    (GetVersion(v).Minor == 0 && IsInStateExpired(v) && v.OriginKey != entity.OriginKey));
    }

    /// <summary>
    /// With a version container, the element container holds variants and the version container
    /// holds versions; without one, the element container holds versions and there is no variant
    /// container.
    /// </summary>
    public Containers GetContainers(IEntity entity) {
      var versionContainer = GetVersionContainer(entity);
      var elementContainer = GetElementContainer(entity);

      return new Containers {
        VariantHoldingContainer = versionContainer != null ? elementContainer : null,
        VersionHoldingContainer = versionContainer ?? elementContainer
      };
    }

    /// <summary>
    /// Null entity throws; entities with no release-cycle type have no state and yield null.
    /// </summary>
    public string GetCurrentState(IEntity entity) {
      if (entity == null) {
        throw new ParameterException("entity", "GetCurrentState");
      }

      var type = GetReleaseCycleElementType(entity);
      if (type == null) {
        return null;
      }

      return entity.GetAttributeValue<string>(type.StateAttribute);

    }

    public string GetCurrentStateForDisplay(IEntity entity) {
      if (entity == null) {
        throw new ParameterException("entity", "GetCurrentStateForDisplay");
      }

      var type = GetReleaseCycleElementType(entity);
      if (type == null) {
        return null;
      }

      return entity.GetAttributeValueForDisplay(type.StateAttribute);

    }

    /// <summary>
    /// Maps the current state name to its value type in the method; an unknown state or no state
    /// gives null.
    /// </summary>
    public IType GetCurrentStateType(IEntity entity) {
      string state = GetCurrentState(entity);
      if (state == null) {
        return null;
      }

      if (!Context.Method.ValueTypes.TryGetValue(state, out var type)) {
        return null;
      }

      return type;
    }

    public IUser GetCurrentUser() => UserService.CurrentUserEntity;
}
}
