using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  public static class ShapeUtility
  {
    /// <summary>
    /// The item type used when no permitted connection type exists. The connection is then still
    /// created, but marked with this type, and the counting helpers ignore it.
    /// </summary>
    private const String INVALID_CXN_ITEM_TYPE = "CTX_INVALID";

    /// <summary>
    /// Called by other classes to connect two shapes with each other
    /// </summary>
    /// <param name="shape">Source or Target shape (and one of the entities whose types shall be used to identify the CXN to be used)</param>
    /// <param name="connectedItem">Item of the other side (Target or Source). Type will be used to identify the connecting CXN</param>
    /// <param name="connectionShape">Connection created or null, if no CXN could be found</param>
    /// <param name="connectedShape">Connectedshape created or null, if no connectedItem set</param>
    /// <param name="connectionItemTypeFilter"></param>
    /// <returns>True, if CXN how has been requested could be established, else false</returns>
    public static Boolean Connect(this IShape shape, IItem connectedItem, out IShape connectionShape, out IShape connectedShape, Func<ShapeRef, Boolean> shapeRefFilter, 
      Func<IItemType, Boolean> connectionItemTypeFilter = null, Direction direction = Direction.Both)
    {
      // Extension overload that creates both a new shape for connectedItem and a connection
      // between it and the shape. When shapeRefFilter is given, the new shape's type is taken from
      // the first matching shape reference of the item type's diagram mapping, in OrderedShapes
      // order.
      if (shape == null) throw new ParameterException("shape", "Connect");
      if (connectedItem == null) throw new ParameterException("connectedItem", "Connect");

      connectionShape = null;
      connectedShape = null;

      var storage = shape.Storage;
      var method  = StorageUtility.GetFromApplicationLayerStorage(storage, als => als.Context.Method);
      var item    = shape.Item;
      var diagram = shape.Diagram;

      if (storage == null || method == null || diagram == null || item == null)
        return false;

      // StorageUtility.Connect decides the connection item and which item is source and which is
      // target. The shapes below only mirror that decision.
      if (!StorageUtility.Connect(item, connectedItem, out var cxnSrcItem, out var cxnTgtItem, out var cxnItem, out var cxnItemType, connectionItemTypeFilter, direction)) 
        return false;

      // Determine connectedItemType to find correct shapetype for the shape to add
      var connectedItemType = MethodHelper.GetItemType(method, connectedItem);

      // cxnShapeType and connectedShapeType: Try to determine corresponding shapeTypes
      var cxnShapeType       = MethodHelper.FindShapeType(method, cxnItemType, diagram.Type);
      var connectedShapeType = MethodHelper.FindShapeType(method, connectedItemType, diagram.Type);
      if (shapeRefFilter != null)
      {
        // With a filter, a missing item type or a missing mapping for this diagram type ends the
        // call with false. This happens before any shape is created.
        if (connectedItemType == null || !connectedItemType.DiagramMappings.TryGetValue(diagram.Type, out var connectedItemTypeDiagramMapping)) 
          return false;

        var connectedShapeRef = connectedItemTypeDiagramMapping.OrderedShapes.FirstOrDefault(shapeRefFilter);
        connectedShapeType = MethodHelper.GetShapeType(method, connectedShapeRef?.Key);
      }

      if (cxnShapeType == null || connectedShapeType == null)
        return false;

      // Create connecting shapes for diagram
      connectedShape = MethodHelper.CreateNewShape(method, storage, connectedShapeType, diagram, 0, connectedItem);
      connectionShape = MethodHelper.CreateNewShape(method, storage, cxnShapeType, diagram, 0, cxnItem);

      // The existing shape takes the side whose item key matches its own item. The new shape takes
      // the other side.
      connectionShape.AddSourceShape(item.PrimaryKey == cxnSrcItem.PrimaryKey ? shape : connectedShape);
      connectionShape.AddTargetShape(item.PrimaryKey == cxnTgtItem.PrimaryKey ? shape : connectedShape);
      return connectedShape != null && connectionShape != null;
    }

    /// <summary>
    /// Called by other classes to connect two shapes with each other
    /// </summary>
    /// <param name="shape">Source  or Target shape (and one of the entities whose types shall be used to identify the CXN to be used)</param>
    /// <param name="connectedItem">Item of the other side (Target or Source). Type will be used to identify the connecting CXN</param>
    /// <param name="connectionShape">Connection created or null, if no CXN could be found</param>
    /// <param name="connectedShape">Connectedshape created or null, if no connectedItem set</param>
    /// <param name="connectionItemTypeFilter"></param>
    /// <returns>True, if CXN how has been requested could be established, else false</returns>
    public static Boolean Connect(this IShape shape, IItem connectedItem, out IShape connectionShape, out IShape connectedShape, Func<IItemType, Boolean> connectionItemTypeFilter = null, Direction direction = Direction.Both)
    {
      return Connect(shape, connectedItem, out connectionShape, out connectedShape, null, connectionItemTypeFilter, direction);
    }

    /// <summary>
    /// Called by other classes to connect two shapes with each other
    /// </summary>
    /// <param name="shape">Source or Target shape (and one of the entities whose types shall be used to identify the CXN to be used)</param>
    /// <param name="connectedShape">Shape on other side (Target or Source)</param>
    /// <param name="connectionShape">Connection created or null, if no CXN could be found</param>
    /// <param name="direction"></param>
    /// <param name="connectionItemTypeFilter"></param>
    /// <returns>True, if CXN how has been requested could be established, else false</returns>
    public static Boolean Connect(this IShape shape, IShape connectedShape, out IShape connectionShape, Func<IItemType, Boolean> connectionItemTypeFilter = null, Direction direction = Direction.Both)
    {
      if (shape == null) throw new ParameterException("shape", "Connect");

      connectionShape = null;
      // This overload connects two existing shapes, so no connected shape is created. Only the
      // connection shape is new.
      var connectedItem = connectedShape?.Item;

      if (connectedItem == null) throw new ParameterException("connectedItem", "Connect");

      var storage = shape.Storage;
      var method  = StorageUtility.GetFromApplicationLayerStorage(storage, als => als.Context.Method);
      var item    = shape.Item;
      var diagram = shape.Diagram;
      
      if (storage == null || method == null || diagram == null || item == null)
        return false;
      
      if (!StorageUtility.Connect(item, connectedItem, out var cxnSrcItem, out var cxnTgtItem, out var cxnItem, out var cxnItemType, connectionItemTypeFilter, direction))
        return false;

      // Determine connectedItemType to find correct shapetype for the shape to add
      var connectedItemType = MethodHelper.GetItemType(method, connectedItem);

      // cxnShapeType and connectedShapeType: Try to determine corresponding shapeTypes
      var cxnShapeType      = MethodHelper.FindShapeType(method, cxnItemType, diagram.Type);
      var connectedShapeType = MethodHelper.FindShapeType(method, connectedItemType, diagram.Type);

      if (cxnShapeType == null || connectedShapeType == null)
        return false;

      // Create connecting shapes for diagram
      connectionShape = MethodHelper.CreateNewShape(method, storage, cxnShapeType, diagram, 0, cxnItem);
      connectionShape.AddSourceShape(item.PrimaryKey == cxnSrcItem.PrimaryKey ? shape : connectedShape);
      // The target is chosen from connectedItem's point of view, the source from the shape's item.
      // Both tests agree when the items are distinct.
      connectionShape.AddTargetShape(connectedItem.PrimaryKey == cxnTgtItem.PrimaryKey ? connectedShape : shape);
      // The connection takes the release version entity of the first shape, or of the other shape
      // if the first has none. Its item is then aligned to the same version.
      connectionShape.ReleaseVersionEntity = shape.ReleaseVersionEntity ?? connectedShape.ReleaseVersionEntity;
      cxnItem.ReleaseVersionEntity = connectionShape.ReleaseVersionEntity;

      return connectionShape != null;
    }

    /// <summary>
    /// Creates a new ConnectionShape with the methodtype
    /// </summary>
    /// <param name="sourceShape">shape called upon (source)</param>
    /// <param name="targetShape">shape given as parameter (target)</param>
    /// <param name="cxnShapeType"></param>
    public static IShape CreateConnection(this IShape sourceShape, IShape targetShape, String cxnShapeType = null)
    {
      if (sourceShape == null) throw new ParameterException("sourceShape", "CreateConnection");
      if (targetShape == null) throw new ParameterException("targetShape", "CreateConnection");

      // Items exist?
      var diagram = sourceShape.Diagram;
      // Both shapes must lie in the same diagram, because the new connection shape is created in
      // the source shape's diagram.
      if (!diagram.PrimaryKey.Equals(targetShape.Diagram.PrimaryKey))
        throw new InvalidOperationException("Connecting of shape of differnet diagrams not possible.");

      var storage = diagram.Storage;
      var method  = StorageUtility.GetFromApplicationLayerStorage(storage, als => als.Context.Method);

      // First try type connections, then untyped (in case of different classes)
      var cxnItemType = MethodHelper.GetPossibleConnection(method, diagram, sourceShape, targetShape, cxnShapeType);
      if (cxnItemType == null)
        cxnItemType = MethodHelper.GetPossibleConnection(method, diagram, sourceShape, targetShape);

      // Cardinality limits apply only between structure shapes. Connections that touch a corona
      // shape skip these checks.
      if (cxnItemType != null && !sourceShape.IsCoronaShape() && !targetShape.IsCoronaShape())
      {
        var sourceShapeRef = MethodHelper.GetDiagramShapeReference(method, sourceShape);
        var targetShapeRef = MethodHelper.GetDiagramShapeReference(method, targetShape);

        // check if max outbound cardinality is reached
        var maxOutbound = MethodHelper.GetMaxOutbound(sourceShapeRef);
        // The existing valid structure targets are counted. Once the count reaches the maximum, a
        // further connection falls back to the invalid type instead of being refused. For example,
        // with a maximum of 1 and one existing target, the new connection is invalid.
        if (maxOutbound <= CountValidStructureBuildingTargets(sourceShape, method))
          cxnItemType = null;

        // check if max inbound cardinality is reached
        var maxInbound = MethodHelper.GetMaxInbound(targetShapeRef);
        // A full inbound side only invalidates the connection when the target shape reference does
        // not allow switching between inbound and outbound.
        if (maxInbound <= CountValidStructureBuildingSources(targetShape, method) && !targetShapeRef.InOutboundSwitchAllowed)
          cxnItemType = null;

        // The type must also map to a shape that is available in modelling for this diagram type,
        // and match cxnShapeType when one is given.
        if (cxnItemType != null && (!cxnItemType.DiagramMappings.TryGetValue(diagram.Type, out var diagramMapping) 
            || !diagramMapping.OrderedShapes.Any(s => (cxnShapeType == null || s.Key == cxnShapeType) && s.IsAvailableInModelling)))
          cxnItemType = null;
      }
      // In every failing case the connection is still created, typed as invalid, so the user's
      // connection stays visible. Null is returned only if the invalid type itself is not defined
      // in the method.
      if (cxnItemType == null)
        cxnItemType = MethodHelper.GetItemType(method, INVALID_CXN_ITEM_TYPE);;

      if (cxnItemType != null)
      {
        var cxnShape = MethodHelper.CreateNewConnectionShape(method, storage, cxnItemType, diagram);

        // Items and shapes are linked in pairs, so that item-level and shape-level source and
        // target relations stay consistent.
        cxnShape.Item.AddSourceItem(sourceShape.Item);
        cxnShape.AddSourceShape(sourceShape);
        cxnShape.Item.AddTargetItem(targetShape.Item);
        cxnShape.AddTargetShape(targetShape);
        return cxnShape;
      }

      return null;
    }

    /// <summary>
    /// Checks if a given shape is a structure building shape<br></br>
    /// Deletes all structure building connection source shapes of the given shape (Requestshape)<br></br>
    /// Deletes all structure building connection target shapes of the given shape (Requestshape)
    /// Deletes all L-Paths that contain the given shape (Requestshape)<br></br>
    /// Creates new connections to connect the shapes that were previously connected to the source shapes of the shape to the target shapes<br></br>
    /// Creates new connections to connect the shapes that were previously connected to the target shapes of the shape to the source shapes<br></br>
    /// </summary>
    public static void DeleteAndHealStructureBuildingConnections(this IShape shape)
    {
      // Order matters here. The neighbour lists are taken before the connections are deleted,
      // because afterwards the shape no longer reaches its neighbours.
      if (shape == null) throw new ParameterException("shape", "DeleteAndHealStructureBuildingConnections");

      // Identify both ports first
      var sources = shape.GetConnectedSourceShapes().Where(s => s.IsStructureBuilding()).ToList();
      // Sources and targets are sorted by ZIndex so the healed structure keeps their previous
      // order when new indices are assigned below.
      sources.Sort((x, y) => x.ZIndex.CompareTo(y.ZIndex));
      var targets = shape.GetConnectedTargetShapes().Where(s => s.IsStructureBuilding()).ToList();
      targets.Sort((x, y) => x.ZIndex.CompareTo(y.ZIndex));

      // Delete specialized connections (structure building connections between shapes inserted by other shape)
      foreach (var sourceCxn in shape.GetSourceShapes().Where(c => c.GetSourceShapes().Any(s => s.IsStructureBuilding())))
        DeleteCxn(sourceCxn);
      foreach (var targetCxn in shape.GetTargetShapes().Where(c => c.GetTargetShapes().Any(s => s.IsStructureBuilding())))
        DeleteCxn(targetCxn);

      // Connect targets to all remaining sources, but keep the order in mind first!
      var initialZIndex = shape.ZIndex;
      foreach (var target in targets)
      {
        target.ZIndex = initialZIndex++;
        foreach (var source in sources)
        {
          // A pair that is already connected is skipped, so healing creates no duplicate
          // connections. A shape that is both source and target is not linked to itself.
          if (source.Equals(target) || source.GetConnectedTargetShapes().Contains(target))
            continue;  // self-cxns???

          // Every remaining source is linked to every target. Two sources and three targets can
          // yield up to six new connections.
          CreateConnection(source, target);
        }          
      }

      // update the zindex of all sources that have a higher zindex than the deleted shape
      foreach (var source in sources.Where(s => s.ZIndex > shape.ZIndex))
        source.ZIndex = initialZIndex++;

      // The diagram's structure indices are recomputed from the ZIndex values set above, so this
      // call must run last.
      StorageUtility.UpdateStructureZIndices(shape.Diagram);
    }

    /// <summary>
    /// Removes connection from its items and storage (if connection itself is last element of item)
    /// </summary>
    /// <param name="cxn"></param>
    public static void DeleteCxn(this IShape cxn)
    {
      if (cxn == null) return;
      // Only connection shapes are accepted. A null shape is a no-op.
      if (cxn.Item?.Kind != ItemKind.CXN)
        throw new InvalidOperationException("DeleteCxn should only be called for connection shapes.");

      var storage = cxn.Storage;
      var cxnPk   = cxn.PrimaryKey;
      var cxnItem = cxn.Item;
      var cxnItemPk = cxnItem?.PrimaryKey;

      // The connection item is deleted only when this shape is its last remaining shape. Otherwise
      // other diagrams or shapes still showing the connection would lose their item.
      if (cxnItemPk != null && cxnItem.GetShapes().All(s => s.Equals(cxn)))
        storage.Delete(cxnItemPk);
      storage.Delete(cxnPk);
    }

    /// <summary>
    /// Returns the center of the corona
    /// </summary>
    /// <param name="shape"></param>
    /// <returns></returns>
    public static IShape GetCenterOfCorona(this IShape shape)
    {
      return GetCenterOfCoronaIntern(shape, Direction.Both, 0);
    }

    /// <summary>
    /// Tries to get the linked item of the given shapes item
    /// </summary>
    /// <param name="shape">shape to get linked item for</param>
    /// <param name="baseItem">item to use as basis (defaults to the shapes active item)</param>
    /// <param name="token"></param>
    /// <returns></returns>
    public static IDiagram GetChildDiagram(this IShape shape, IItem baseItem = null, ContextToken token = null)
    {
      return GetChildDiagram(shape, baseItem, token?.Context, token?.User, token?.Role);
    }

    /// <summary>
    /// Gets the childdiagram for a given shape in a given context (respecting release cycle configuration)
    /// </summary>
    /// <param name="shape">Shape for whose item the diagram should be determined</param>
    /// <param name="baseItem">Base item to determine the release context of (defaults to shape.Item)</param>
    /// <param name="context">Context in which to determine the release context (defaults to the current context of the shapes storage)</param>
    /// <param name="user">User in whose context to determine release context (defaults to ServiceLocator.Current.GetService{IUserService}().CurrentUserEntity)</param>
    /// <param name="role">Role to filter by (defaults to Context.CurrentRole)</param>
    /// <returns></returns>
    public static IDiagram GetChildDiagram(this IShape shape, IItem baseItem, IContext context, IUser user, Role? role = null)
    {
      if (shape == null) return null;

      // check for origin key of association diagram, since it may not be a releasecycle diagram
      if (shape.Diagram.IsAssociationDiagram() && shape.IsStructureBuilding())
      {
        var originKey = shape.Diagram.GetAttributeValue<String>("application/x-attribute.originkey");
        if (!String.IsNullOrWhiteSpace(originKey))
          return shape.Storage.LoadByOriginKey<IDiagram>(originKey);
      }

      // The services are resolved lazily, so the service locator is only asked when a default is
      // actually needed.
      var service = new Lazy<IContextService>(() => ServiceLocator.Current.GetService<IContextService>());
      var userService = new Lazy<IUserService>(() => ServiceLocator.Current.GetService<IUserService>());
      // The context comes from, in order: the parameter, the shape proxy's storage, then the
      // current service context.
      context     = context ?? (shape as ShapeProxy)?.Storage.Context ?? service.Value?.Current;
      var      activeItem = baseItem ?? shape.Item;
      IDiagram retVal     = null;
      var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
      if (releaseBehaviour != null)
        retVal = releaseBehaviour.GetLastVersionEntity(activeItem, role ?? service.Value?.CurrentRole ?? Role.Viewer, user ?? userService.Value?.CurrentUserEntity ?? context.Storage.GetSystemUser(),LastVersionStrategy.DetectFromRole, false) as IDiagram;

      // Without a release behaviour, or without a result from it, the first linked diagram is
      // used, excluding association and release-cycle diagrams.
      return retVal ?? shape.Item?.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault();
    }

    /// <summary>
    /// traverses shape (recursively through all types of connected shapes) along the connected component and returns all shapes in the components in an enumeration
    /// </summary>
    /// <param name="shape">a shape to start a dfs with</param>
    /// <param name="relevantShapes">a mapping of primary keys to shapes of which shapes</param>
    /// <param name="inCxns">a list containing all the incoming connections</param>
    /// <param name="outCxns">a list containing all the outgoing connections</param>
    /// <param name="visitedShapes">a set containing the primary keys of the shapes that have already been visited</param>
    /// <param name="componentBuilder"></param>
    /// <returns>An enumerable containing all the found connected component</returns>
    public static List<IShape> GetConnectedComponent(this IShape shape, Dictionary<IPrimaryKey, IShape> relevantShapes, List<IShape> inCxns = null, List<IShape> outCxns = null, HashSet<IPrimaryKey> visitedShapes = null, List<IShape> componentBuilder = null)
    {
      // in the top level case while we have not done anything "build" a fresh component
      if (componentBuilder == null) componentBuilder = new List<IShape>();

      // Depth-first walk, restricted to the keys in relevantShapes. Connections that lead outside
      // that set are reported in inCxns or outCxns instead of being followed.
      if (shape == null || relevantShapes == null) return componentBuilder;

      // since it is easier to work with if we forget about the cxns whenever inCxns and outCxns are null in case
      //   the caller does not want cxns in the result we will create lists and simply forget about this cxns that we find
      if (inCxns == null) inCxns = new List<IShape>();
      if (outCxns == null) outCxns = new List<IShape>();
      // The visited set and the builder are shared through the recursion. Callers pass null at the
      // top level to start a fresh walk.
      if (visitedShapes == null) visitedShapes = new HashSet<IPrimaryKey>();

      // already seen this shape earlier? then skip it!
      if (visitedShapes.Contains(shape.PrimaryKey)) return componentBuilder;

      // were on it! continue with the constituents of the component through
      visitedShapes.Add(shape.PrimaryKey);
      componentBuilder.Add(shape);

      foreach (var cxn in shape.GetSourceShapes())
      {
        // Only the first source of each connection is followed. Further ends of a multi-ended
        // connection are not walked.
        var srcOfCxn = cxn.GetSourceShapes().FirstOrDefault();
        if (srcOfCxn != null)
        {
          // it may happen that we have no valid item in storage
          if (relevantShapes.ContainsKey(srcOfCxn.PrimaryKey))
            GetConnectedComponent(srcOfCxn, relevantShapes, inCxns, outCxns, visitedShapes, componentBuilder);
          else
            inCxns.Add(cxn);
        }
      }
      foreach (var cxn in shape.GetTargetShapes())
      {
        // Only the first target of each connection is followed, matching the source side.
        var tgtOfCxn = cxn.GetTargetShapes().FirstOrDefault();
        if (tgtOfCxn != null)
        {
          // it may happen that we have no valid item in storage
          if (relevantShapes.ContainsKey(tgtOfCxn.PrimaryKey))
            GetConnectedComponent(tgtOfCxn, relevantShapes, inCxns, outCxns, visitedShapes, componentBuilder);
          else
            outCxns.Add(cxn);
        }
      }

      return componentBuilder;
    }

    /// <summary>
    /// Determines a connected shape for the given shape, which may have a given shapeType and edgeType (item type of the connection)
    /// </summary>
    public static IShape GetConnectedShape(this IShape shape, String shapeType = null, String edgeType = null, Int32 limit = 0)
    {
      // YieldThis turns a single type into a sequence for the filter. How a null type is treated
      // depends on ConnectedShapesQuery.
      return shape.GetConnectedShapes(Direction.Both, shapeType.YieldThis(), edgeType.YieldThis(), limit).FirstOrDefault();
    }

    /// <summary>
    /// Returns all shapes connected to this shape. Ignores the directional reachibility of the shape (i.e.separates shapes via n->n->n|n<-n<-n|n->n<-n).
    /// </summary>
    /// <param name="shape">Shape to start the query with.</param>
    /// <param name="shapeTypes">List of shape types to filter the connected shapes.</param>
    /// <param name="edgeTypes">List of edge types to filter the connected shapes.</param>
    /// <param name="limit">Limit to returned shapes.</param>
    /// <returns>Connected shapes to the shape.</returns>
    public static IEnumerable<IShape> GetConnectedShapes(this IShape shape, HashSet<String> shapeTypes, HashSet<String> edgeTypes, Int32 limit = 0)
    {
      return shape.GetConnectedShapes(Direction.Both, shapeTypes, edgeTypes, limit);
    }

    /// <summary>
    /// Returns all shapes connected to this shape. Respects the directional reachibility of the shape (i.e.separates shapes via n->n->n|n<-n<-n|n->n<-n).
    /// </summary>
    /// <param name="shape">Shape to start the query with.</param>
    /// <param name="direction"></param>
    /// <param name="shapeTypes">List of shape types to filter the connected shapes.</param>
    /// <param name="edgeTypes">List of edge types to filter the connected shapes.</param>
    /// <param name="limit">Limit to returned shapes.</param>
    /// <returns>Connected shapes to the shape.</returns>
    public static IEnumerable<IShape> GetConnectedShapes(this IShape shape, Direction direction, IEnumerable<String> shapeTypes, IEnumerable<String> edgeTypes, Int32 limit = 0)
    {
      if (shape == null) return Enumerable.Empty<IShape>();

      var query = new ConnectedShapesQuery(shape, direction, shapeTypes, edgeTypes, limit);
      var found = shape.Storage.Execute(query);

      // A query that fails yields an empty sequence rather than null.
      return found ? query.SearchResult : Enumerable.Empty<IShape>();
    }

    /// <summary>
    /// Returns all shapes connected to this shape. Ignores the directional reachibility of the shape (i.e.separates shapes via n->n->n|n<-n<-n|n->n<-n).
    /// </summary>
    /// <param name="shape">Shape to start the query with.</param>
    /// <param name="connectedShapeFilter"></param>
    /// <returns>Connected shapes to the shape.</returns>
    public static IEnumerable<IShape> GetConnectedShapes(this IShape shape, Func<IShape, Boolean> connectedShapeFilter = null)
    {
      return shape.GetConnectedShapes(Direction.Both, null, null).Where(s => connectedShapeFilter == null || connectedShapeFilter(s));
    }

    public static IEnumerable<IShape> GetConnectedShapes(this IShape shape, String shapeType, String edgeType = null)
    {
      return shape.GetConnectedShapes(Direction.Both, shapeType.YieldThis(), edgeType.YieldThis());
    }

    public static IEnumerable<IShape> GetConnectedShapesByItemTypes(this IShape shape, String connectedItemType, String connectionItemType)
    {
      return shape.GetConnectedShapesByItemTypes(connectedItemType.YieldThis().ToHashSet(), connectionItemType.YieldThis().ToHashSet());
    }

    public static IEnumerable<IShape> GetConnectedShapesByItemTypes(this IShape shape, HashSet<String> connectedItemTypes, HashSet<String> connectionItemTypes)
    {
      // Union removes shapes reached both as predecessor and as successor, so each neighbour
      // appears once. A null set means "no filter" for either level.
      return shape
        .GetSourceShapes()
        .Where(cxn => connectionItemTypes == null || connectionItemTypes.Contains(cxn.Item.Type))
        .SelectMany(cxn => cxn
          .GetSourceShapes()
          .Where(s => connectedItemTypes == null || connectedItemTypes.Contains(s.Item.Type)))
        .Union(shape
          .GetTargetShapes()
          .Where(cxn => connectionItemTypes == null || connectionItemTypes.Contains(cxn.Item.Type))
          .SelectMany(cxn => cxn
            .GetTargetShapes()
            .Where(s => connectedItemTypes == null || connectedItemTypes.Contains(s.Item.Type))));
    }

    /// <summary>
    /// Returns all shapes connected as sourceshapes
    /// </summary>
    /// <param name="shape">Shape to get connected shapes for</param>
    /// <param name="edgeType">Edgetype of relevant connections</param>
    /// <param name="shapeTypes">list of all desired shapetypes or null to get connectedsourceshapes of all shapetypes</param>
    /// <param name="limit"></param>
    /// <param name="edgeTypes"></param>
    /// <returns></returns>
    public static IEnumerable<IShape> GetConnectedSourceShapes(this IShape shape, HashSet<String> shapeTypes, HashSet<String> edgeTypes, Int32 limit = 0)
    {
      return shape.GetConnectedShapes(Direction.Source, shapeTypes, edgeTypes, limit);
    }

    /// <summary>
    /// Returns all shapes connected as sourceshapes
    /// </summary>
    /// <param name="shape">Shape to get connected shapes for</param>
    /// <param name="edgeType">Edgetype of relevant connections</param>
    /// <param name="shapeType"></param>
    /// <returns></returns>
    public static IEnumerable<IShape> GetConnectedSourceShapes(this IShape shape, String shapeType = null, String edgeType = null)
    {
      return shape.GetConnectedShapes(Direction.Source, shapeType.YieldThis(), edgeType.YieldThis());
    }

    /// <summary>
    /// Returns all shapes connected as targetshapes
    /// </summary>
    /// <param name="shape">Shape to get connected shapes for</param>
    /// <param name="edgeType">Edgetype of relevant connections</param>
    /// <param name="shapeTypes">list of all desired shapetypes or null to get connectedtargetshapes of all shapetypes</param>
    /// <param name="limit"></param>
    /// <param name="edgeTypes"></param>
    /// <returns></returns>
    public static IEnumerable<IShape> GetConnectedTargetShapes(this IShape shape, HashSet<String> shapeTypes, HashSet<String> edgeTypes, Int32 limit = 0)
    {
      return shape.GetConnectedShapes(Direction.Target, shapeTypes, edgeTypes, limit);
    }

    /// <summary>
    /// Returns all shapes connected as targetshapes
    /// </summary>
    /// <param name="shape">Shape to get connected shapes for</param>
    /// <param name="edgeType">Edgetype of relevant connections</param>
    /// <param name="shapeType"></param>
    /// <returns></returns>
    public static IEnumerable<IShape> GetConnectedTargetShapes(this IShape shape, String shapeType = null, String edgeType = null)
    {
      return shape.GetConnectedShapes(Direction.Target, shapeType.YieldThis(), edgeType.YieldThis());
    }

    public static IEnumerable<IEntity> GetCoronaEntities(this IShape shape)
    {
      return GetCoronaEntitiesRecursive(shape, null);
    }

    public static IEnumerable<IEntity> GetCoronaEntitiesToDelete(this IShape shape)
    {
      // Object items are kept out of the deletion set, so only their shapes and the connection
      // items around them are removed.
      return GetCoronaEntitiesRecursive(shape, null).Where(e => !(e is IItem) || !((IItem) e).IsObjectItem());
    }

    public static IEnumerable<IShape> GetCoronaShapes(this IShape shape)
    {
      return GetCoronaEntities(shape).OfType<IShape>();
    }

    /// <summary>
    /// Utility method that gets the CustomType attribute of a shape
    /// </summary>
    /// <param name="shape">Shape to get the CustomType for</param>
    /// <returns>CustomType of the shape</returns>
    public static String GetCustomType(this IShape shape)
    {
      return shape.GetAttributeValue("application/x-attribute.aml.symbol-guid", CultureInfo.InvariantCulture, false);
    }

    /// <summary>
    /// Utility method for determining the navigation targets of a shape, respecting release cycle configuration
    /// </summary>
    /// <param name="shape">shape to determine the navigation diagram for</param>
    /// <param name="role">the role to use as context (access vs editing/review)</param>
    /// <param name="context">the context to use to access data with</param>
    /// <param name="user">the user to use to access data with</param>
    /// <returns></returns>
    public static IDiagram GetNavigationDiagram(this IShape shape, Role role, IContext context, IUser user = null)
    {
      if (shape == null) return null;
      
      IDiagram retVal = null;
      // The context must not be null here, unlike in GetChildDiagram, which tolerates a missing
      // context.
      var      relBehaviour = context.Behaviours.ReleaseBehaviour;
      if (relBehaviour.IsElementContainer(shape.Item))
      {
        var et = relBehaviour.GetReleaseCycleElementType(shape.Item);
        // The exact version entity is used for element containers whose type is unknown or has no
        // variants, and for Access and Viewer roles. All other roles go through the child diagram
        // lookup with the role.
        if (et == null || !et.SupportsVariants || role.In(Role.Access, Role.Viewer))
        {
          // best effort - try to get the extant variant in question whether the input diagram was or
          // wasn't part of it - i.E. might be an access or concept diagram
          retVal = relBehaviour.GetVersionEntity(shape.Item, role, user ?? ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity) as IDiagram;
          return retVal ?? shape.Item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault();
        }
      }

      return shape.GetChildDiagram(null, context, user, role) ?? shape.Item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault();
    }

    /// <summary>
    /// Determines the shaperef and the shapereftype of the shape in the diagram of the current method
    /// </summary>
    /// <returns></returns>
    public static ShapeRefType? GetShapeRefType(this IShape shape, IMethod method = null, Boolean ignoreCachedMethodInfoShape = false)
    {
      // Cached shapes answer from their cache unless the caller asks to recompute. The cached
      // value wins even when method is passed.
      if (!ignoreCachedMethodInfoShape && shape is ICachedMethodInfoShape cms)
        return cms.ShapeRefType;

      var item    = shape?.Item;
      var diagram = shape?.Diagram;

      if (item == null || diagram == null)
        return null;

      if (method == null)
        method = StorageUtility.GetFromApplicationLayerStorage(shape.Storage, als => als.Context.Method);

      // Each missing step (item type, diagram mapping, shape reference) is logged at verbose level
      // and returns null. Missing method configuration is therefore not treated as an error.
      if (String.IsNullOrEmpty(item.Type) || !method.ItemTypes.ContainsKey(item.Type))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no itemtype declared for {0}", item.Type);
        return null;
      }
      var itemType = method.ItemTypes[item.Type];
      if (!itemType.DiagramMappings.TryGetValue(diagram.Type, out var diagramMapping))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no diagrammapping for {0} in {1}.", diagram.Type, item.Type);
        return null;
      }

      if (!diagramMapping.Shapes.TryGetValue(shape.Type, out var shapeRef))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no shaperef for {0}({2}) in {1}.", shape.Type, item.Type, diagram.Type);
        return null;
      }

      return shapeRef.Type;
    }

    /// <summary>
    /// Gets all quin-tuples representing predecessor or successor for each connection over two hops
    /// via the given shape
    /// </summary>
    /// <param name="shape">shape to get connections for</param>
    /// <param name="connectedShapeTypes">list of acceptable shape types for the predecessor or successor</param>
    /// <param name="connectionShapeTypes">list of acceptable shape types for the connections from and to the predecessor and successor</param>
    /// <returns>A list of tuples where item1 is the relationship type of the predecessor/successor and the items item2 and item3 define the type of the two connections</returns>
    public static List<Tuple<RelationTypes, IItem, IItem>> GetViaShapesConnectedItemTuples(this IShape shape, HashSet<String> connectedShapeTypes, HashSet<String> connectionShapeTypes)
    {
      var retVal = new List<Tuple<RelationTypes, IItem, IItem>>();
      if (shape == null)
        return retVal;

      // An empty type set accepts every type. A null set is handed to IsEmpty as it is.
      foreach (var cxn in shape.GetSourceShapes().Where(c => connectionShapeTypes.IsEmpty() || connectionShapeTypes.Contains(c.Type)))
      {
        foreach (var srcShapeOfCxn in cxn.GetSourceShapes().Where(s => connectedShapeTypes.IsEmpty() || connectedShapeTypes.Contains(s.Type)))
          retVal.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Predecessor, cxn.Item, srcShapeOfCxn.Item));
      }

      foreach (var cxn in shape.GetTargetShapes().Where(c => connectionShapeTypes.IsEmpty() || connectionShapeTypes.Contains(c.Type)))
      {
        // The tuples hold the connection item and the item at the far end, tagged as predecessor
        // or successor.
        foreach (var srcShapeOfCxn in cxn.GetTargetShapes().Where(s => connectedShapeTypes.IsEmpty() || connectedShapeTypes.Contains(s.Type)))
          retVal.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Successor, cxn.Item, srcShapeOfCxn.Item));
      }

      return retVal;
    }

    public static List<Tuple<RelationTypes, IItem, IItem>> GetViaShapesConnectedItemTuples(this IShape shape, Func<IShape, Boolean> connectedShapeFilter, Func<IShape, Boolean> connectionShapeFilter)
    {
      var retVal = new List<Tuple<RelationTypes, IItem, IItem>>();
      if (shape == null)
        return retVal;

      foreach (var cxn in shape.GetSourceShapes().Where(c => connectionShapeFilter == null || connectionShapeFilter(c)))
      {
        foreach (var srcShapeOfCxn in cxn.GetSourceShapes().Where(s => connectedShapeFilter == null || connectedShapeFilter(s)))
          retVal.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Predecessor, cxn.Item, srcShapeOfCxn.Item));
      }

      foreach (var cxn in shape.GetTargetShapes().Where(c => connectionShapeFilter == null || connectionShapeFilter(c)))
      {
        foreach (var srcShapeOfCxn in cxn.GetTargetShapes().Where(s => connectedShapeFilter == null || connectedShapeFilter(s)))
          retVal.Add(new Tuple<RelationTypes, IItem, IItem>(RelationTypes.Successor, cxn.Item, srcShapeOfCxn.Item));
      }

      return retVal;
    }

    public static Boolean HasShapeRefType(this IShape shape, ShapeRefType type, IMethod method = null)
    {
      var info = GetShapeRefType(shape, method);
      if (!info.HasValue) return false;

      return info.Value.HasFlag(type);
    }

    /// <summary>
    /// Checks whether this and the other shape are connected via exactly two hops in the diagram
    /// pattern in mind: (this.)-<cxn1>->[relatedShape]-<cxn2>->(other)
    /// </summary>
    /// <param name="shape">base shape</param>
    /// <param name="other">other shape to check for 2-order relationship</param>
    public static Boolean IsConnected(this IShape shape, IShape other)
    {
      // This checks a two-hop path in one direction only: other reached as a source of an incoming
      // connection, or as a target of an outgoing one. Other shapes adjacent through a connection
      // also count.
      if (shape == null || other == null) return false;

      // for each item directly connected via a connecting item look for other
      foreach (var firstOrderShape in shape.GetSourceShapes())
      {
        // incoming
        foreach (var secondOrderShape in firstOrderShape.GetSourceShapes())
        {
          if (other.Equals(secondOrderShape)) return true;
        }
      }
      foreach (var firstOrderShape in shape.GetTargetShapes())
      {
        // outgoing
        foreach (var secondOrderShape in firstOrderShape.GetTargetShapes())
        {
          if (other.Equals(secondOrderShape)) return true;
        }
      }

      return false;
    }

    public static Boolean IsCoronaEdge(this IShape shape, IMethod method = null, Boolean ignoreCachedMethodInfoShape = false)
    {
      // A connection counts as a corona edge when either end is missing or is not
      // structure-building.
      if (!ignoreCachedMethodInfoShape && shape is ICachedMethodInfoShape cms)
        return cms.IsCoronaEdge;

      if (shape == null || shape.Item == null || shape.Item.Kind != ItemKind.CXN)
        return false;

      var sourceShape = shape.GetSourceShapes().FirstOrDefault();
      var targetShape = shape.GetTargetShapes().FirstOrDefault();

      // no source or no target is connected -> corona cxn
      if (sourceShape == null || !sourceShape.IsStructureBuilding(method))
        return true; // case: no src shape - target shape
      if (targetShape == null || !targetShape.IsStructureBuilding(method))
        return true; // case: no target shape - source shape

      return false;
    }

    /// <summary>
    /// Decides whether the given shape is a corona shape Object
    /// </summary>
    /// <param name="shape"></param>
    /// <param name="method"></param>
    /// <returns></returns>
    public static Boolean IsCoronaObject(this IShape shape, IMethod method = null)
    {
      return shape.IsCoronaObject(out var _, method);
    }

    /// <summary>
    /// Decides whether the given shape is an corona shape object and returns its type
    /// </summary>
    /// <param name="shape">shape to check</param>
    /// <param name="type">type of the shape</param>
    /// <param name="method">method to be used</param>
    /// <param name="ignoreCachedMethodInfoShape"></param>
    public static Boolean IsCoronaObject(this IShape shape, out ShapeRefType type, IMethod method = null, Boolean ignoreCachedMethodInfoShape = false)
    {
      // A cached answer returns before the null check, so cached shapes skip all method lookups.
      if (!ignoreCachedMethodInfoShape && shape is ICachedMethodInfoShape cms)
      {
        type = cms.ShapeRefType;
        return cms.IsCoronaObject;
      }

      type = ShapeRefType.Unknown;
      if (shape == null || shape.Item == null || shape.Item.Type == null || shape.Item.Kind == ItemKind.CXN)
        return false;

      method = method ?? StorageUtility.GetFromApplicationLayerStorage(shape.Storage, als => als.Context.Method);
      if (!method.ItemTypes.ContainsKey(shape.Item.Type))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no itemtype declared for {0}", shape.Item.Type);
        return false;
      }
      var itemType = method.ItemTypes[shape.Item.Type];
      if (!itemType.DiagramMappings.TryGetValue(shape.Diagram.Type, out var diagramMapping))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no diagrammapping for {0} in {1}.", shape.Diagram.Type, shape.Item.Type);
        return false;
      }

      if (!diagramMapping.Shapes.TryGetValue(shape.Type, out var shapeRef))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no shaperef for {0}({2}) in {1}.", shape.Type, shape.Item.Type, shape.Diagram.Type);
        return false;
      }

      type = shapeRef.Type;
      // Any shape mapped in the method whose reference is not structure-building counts as corona.
      // Connections never count as corona objects.
      return !shapeRef.IsStructureBuilding;
    }

    /// <summary>
    /// Decides whether the given shape is an corona shape
    /// </summary>
    /// <param name="shape"></param>
    public static Boolean IsCoronaShape(this IShape shape)
    {
      // Corona objects are checked before corona edges, so for non-connection shapes the edge
      // check is often skipped.
      return shape.IsCoronaObject() || shape.IsCoronaEdge();
    }

    public static Boolean IsInterfaceShape(this IShape shape)
    {
      return shape.HasShapeRefType(ShapeRefType.Interface);
    }

    public static Boolean IsReferencingInterfaceShape(this IShape shape, IContext context)
    {
      if (shape == null)
        return false;

      if (!shape.IsInterfaceShape())
        return false;

      if (shape.Diagram == null)
        return false;

      if (shape.Item == null)
        return false;

      // Both facets must resolve in the given context. Otherwise the shape is treated as not
      // referencing.
      var sourceFacet = ProxyBase.Get(context, shape.Diagram);
      var referencedFacet = ProxyBase.Get(context, shape.Item, shape);
      if (sourceFacet == null || referencedFacet == null)
        return false;

      var facetToUse = context.Rules.DetermineFacet(shape.Diagram);
      if (facetToUse == null)
        return false;

      // Parents are resolved with administrator rights and the system user, so the result does not
      // depend on the caller's permissions.
      var ct = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), facetToUse, facetToUse.DefaultFacetView);
      
      var srcDiag = context.Behaviours.ReleaseBehaviour.GetElementContainer(sourceFacet.PrimaryEntity);

      var parentOfReferencedFacet = ct.FacetView.DataSource.GetParentProxy(ct, referencedFacet);
      var referencedDiag = context.Behaviours.ReleaseBehaviour.GetElementContainer(parentOfReferencedFacet?.PrimaryEntity);

      // The shape references an interface when its item's parent container has a different origin
      // key than the diagram's container. A missing container also counts as different.
      return srcDiag?.OriginKey.Equals(referencedDiag?.OriginKey) != true;
    }

    /// <summary>
    /// Decides whether the given shape is a structure building shape
    /// Collects the ShapeRefType and the ShapeRef from the diagram mapping and itemtype
    /// </summary>
    /// <param name="shape"></param>
    /// <param name="method"></param>
    /// <param name="ignoreCachedMethodInfoShape"></param>
    public static Boolean IsStructureBuilding(this IShape shape, IMethod method = null, Boolean ignoreCachedMethodInfoShape = false)
    {
      if (!ignoreCachedMethodInfoShape && shape is ICachedMethodInfoShape cms)
        return cms.IsStructureBuildingShape;

      return shape.IsStructureBuilding(out var _, method);
    }

    public static Boolean IsStructureBuilding(this IShape shape, out ShapeRefType type, IMethod method = null)
    {
      // The method is resolved before the null checks, so a null shape fails when its storage is
      // read.
      method = method ?? StorageUtility.GetFromApplicationLayerStorage(shape.Storage, als => als.Context.Method);
      type = ShapeRefType.Unknown;
      var d = shape.Diagram;
      if (d == null) return false;
      var item = shape.Item;
      if (item == null) return false;

      // is the shapes item truly modelled and is still present in storage?
      if (!item.IsObjectItem() && !item.IsApplicationItem() && !item.IsSystemItem()) return false;
      if (item.Type == null) return false;
      if (!method.ItemTypes.TryGetValue(item.Type, out var itemType))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no ItemType declared for shape.Item.Type={0} of shape.Type={1}", item.Type ?? "<null>", shape.Type ?? "<null>");
        return false;
      }
      if (!itemType.DiagramMappings.TryGetValue(d.Type, out var diagramMapping))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no diagrammapping for {0} in {1}.", d.Type, item.Type);
        return false;
      }

      if (!diagramMapping.Shapes.TryGetValue(shape.Type, out var shapeRef))
      {
        shape.GetEventLog().LogEvent(shape, TraceEventType.Verbose, 0, "Method hint: no shaperef for {0}({2}) in {1}.", shape.Type, item.Type, d.Type);
        return false;
      }

      type = shapeRef.Type;
      return shapeRef.IsStructureBuilding;
    }

    /// <summary>
    /// Checks whether both source and target shape are structure building shape
    /// </summary>
    /// <param name="cxn"></param>    
    public static Boolean IsStructureConnection(this IShape cxn, IMethod method = null)
    {
      if (cxn == null) throw new ParameterException("cxn", "IsStructureConnection");
      if (cxn.Item == null) throw new ParameterException("cxn", "Has no Item.", "IsStructureConnection");
      if (cxn.Item.Kind != ItemKind.CXN) return false;

      // there has to be source and target and a determination of the source!
      if (!cxn.GetSourceShapes().IsNotEmpty() || !cxn.GetTargetShapes().IsNotEmpty()) return false;

      method = method ?? StorageUtility.GetFromApplicationLayerStorage(cxn.Storage, als => als.Context.Method);

      return cxn.GetSourceShapes().All(s => s.IsStructureBuilding(method)) && cxn.GetTargetShapes().All(s => s.IsStructureBuilding(method));
    }

    public static IItem ReplaceItem(this IShape shape, IItem item, IMethod method)
    {
      if (shape == null) throw new ArgumentNullException("shape");
      if (item == null) throw new ArgumentNullException("item");

      // Determine if possible
      var itemType = MethodHelper.GetItemType(method, item);         // new item type must be supported by method
      // If the method does not support the new item for this diagram and shape type, the old item
      // is kept and returned.
      if (itemType == null) return shape.Item;                       // keep old item type
      if (!itemType.DiagramMappings.TryGetValue(shape.Diagram?.Type, out var sourceShapeModelingType)) return shape.Item;  // new item type not supported in this SourceShape
      if (!sourceShapeModelingType.Shapes.ContainsKey(shape.Type)) return shape.Item;  // new itemtype does not support this shape

      // Persist Shape
      var oldItem = shape.Item;
      // The shape is moved first, then each connection item is moved from the old item to the new
      // one, so the item graph matches the shape's connections.
      shape.Item = item;

      // Cxns
      foreach (var cxn in shape.GetTargetShapes())
      {
        // Reconnect items
        oldItem.RemoveTargetItem(cxn.Item);
        item.AddTargetItem(cxn.Item);
      }
      foreach (var cxn in shape.GetSourceShapes())
      {
        // Reconnect items
        oldItem.RemoveSourceItem(cxn.Item);
        item.AddSourceItem(cxn.Item);
      }

      return item;
    }

    public static IShape ReplaceShape(this IShape shape, IStorage storage, String newShapeType, Boolean reuseItem = true, Boolean keepStructureCxn = true, Boolean keepCoronaCxn = true)
    {
      if (shape == null) throw new ParameterException("shape", "ReplaceShape");
      if (storage == null) throw new ParameterException("storage", "ReplaceShape");
      if (String.IsNullOrWhiteSpace(newShapeType)) throw new ParameterException("newShapeType", "ReplaceShape");

      var method = StorageUtility.GetFromApplicationLayerStorage(storage, e => e.Context.Method);

      IShape result;

      // A connection keeping its type gets a fresh connection shape. A connection changing its
      // type is created transiently and stored together with its dependencies.
      if (shape.Item.Kind == ItemKind.CXN && newShapeType.Equals(shape.Type ?? ""))
        result = MethodHelper.CreateNewConnectionShape(method, storage, MethodHelper.GetItemType(method, shape), shape.Diagram);
      else if (shape.Item.Kind != ItemKind.CXN)
        result = MethodHelper.CreateNewShape(method, storage, newShapeType, shape.Diagram, shape.ZIndex, reuseItem ? shape.Item : StorageCopyUtility.CopyTo(storage, storage, shape.Item, null));
      else
      {
        var newItemToStore = MethodHelper.CreateTransientNewShape(method, storage, MethodHelper.GetShapeType(method, newShapeType), shape.Diagram, shape.ZIndex, reuseItem ? shape.Item : StorageCopyUtility.CopyTo(storage, storage, shape.Item, null)).ToList();
        result = newItemToStore.OfType<IShape>().FirstOrDefault();
        storage.StoreWithDependencies(newItemToStore);
      }

      if (shape.Item.Kind != ItemKind.CXN)
      {
        // Restore Source and Target Cxns - This applies to shapes like SomeInsertShape::IsPartOf::AnyShape with AnyShape::IsA::Insert
        // idea is to relink existing connections (i.e. do not delete ALL connections)

        // targets and sources get handled here explicitly
        if (keepStructureCxn)
        {
          // source and target shape had a structure building connection -> remove it revert addition to items
          foreach (var cxn in shape.GetTargetShapes().Where(x => x.GetTargetShapes().Any(y => y.IsStructureBuilding())))
          {
            shape.RemoveTargetShape(cxn);
            result.AddTargetShape(cxn);
            shape.Item.RemoveTargetItem(cxn.Item);
            result.Item.AddTargetItem(cxn.Item);
          }
          foreach (var cxn in shape.GetSourceShapes().Where(x => x.GetSourceShapes().Any(y => y.IsStructureBuilding())))
          {
            // remove the source shape added via addsourceshape later
            shape.RemoveSourceShape(cxn);
            result.AddSourceShape(cxn);
            shape.Item.RemoveSourceItem(cxn.Item);
            result.Item.AddSourceItem(cxn.Item);
          }
        }
        else
        {
          // wipe out the structure building cxns
          foreach (var cxn in shape.GetTargetShapes().Where(x => !x.IsCoronaEdge()).Concat(shape.GetSourceShapes().Where(x => !x.IsCoronaEdge())))
            storage.Delete(cxn.Item.PrimaryKey);
        }

        // handle corona edges, too!
        if (keepCoronaCxn)
        {
          foreach (var cxn in shape.GetTargetShapes().Where(x => x.IsCoronaEdge()))
          {
            // source and target shape had a corona cxn -> remove it revert addition to items
            shape.RemoveTargetShape(cxn);
            result.AddTargetShape(cxn);
            shape.Item.RemoveTargetItem(cxn.Item);
            result.Item.AddTargetItem(cxn.Item);
          }
          foreach (var cxn in shape.GetSourceShapes().Where(x => x.IsCoronaEdge()))
          {
            // remove the source shape added via addsourceshape later
            shape.RemoveSourceShape(cxn);
            result.AddSourceShape(cxn);
            shape.Item.RemoveSourceItem(cxn.Item);
            result.Item.AddSourceItem(cxn.Item);
          }
        }
        else
        {
          // wipe out the corona building cxns
          storage.Delete(shape.GetTargetShapes().Where(x => x.IsCoronaEdge()).Concat(shape.GetSourceShapes().Where(x => x.IsCoronaEdge())));
        }
      }
      else
      {
        // for CXN shapes the structure is a bit trickier ;)
        // Restore Source and Target Cxns.
        foreach (var cxn in shape.GetTargetShapes())
        {
          // source and target shape had a structure building connection -> remove it revert addition to items
          shape.RemoveTargetShape(cxn);
          result.AddTargetShape(cxn);
          shape.Item.RemoveTargetItem(cxn.Item);
          result.Item.AddTargetItem(cxn.Item);
        }
        foreach (var cxn in shape.GetSourceShapes())
        {
          // remove the source shape added via addsourceshape later
          shape.RemoveSourceShape(cxn);
          result.AddSourceShape(cxn);
          shape.Item.RemoveSourceItem(cxn.Item);
          result.Item.AddSourceItem(cxn.Item);
        }
      }

      // delete old shape
      storage.Delete(shape.PrimaryKey);

      return result;
    }

    [Obsolete("Use SetCustomType(this IShape shape, IStorage storage, String newCustomType)!")]
    public static void SetCustomType(this IShape shape, String newCustomType)
    {
      shape.SetCustomType(shape.Storage, newCustomType);
    }

    /// <summary>
    /// Utility method that sets the CustomType attribute of a shape
    /// </summary>
    /// <param name="shape">Shape to set the CustomType for</param>
    /// <param name="storage"></param>
    /// <param name="newCustomType">Customtype to use</param>
    public static void SetCustomType(this IShape shape, IStorage storage, String newCustomType)
    {
      shape.SetAttributeValue("application/x-attribute.aml.symbol-guid", CultureInfo.InvariantCulture, newCustomType);
    }

    private static Int32 CountValidStructureBuildingSources(IShape shape, IMethod method)
    {
      if (shape == null) throw new ParameterException("shape", "CountValidStructureBuildingSources");

      var retVal = 0;
      var cxns = shape.GetSourceShapes();
      foreach (var cxn in cxns)
      {
        // Connections without an item, or typed as invalid, do not count toward cardinality. This
        // includes connections still being set up, such as during copy and paste.
        if (cxn.Item == null || method.MethodEntryComparer.Equals(INVALID_CXN_ITEM_TYPE, cxn.Item.Type))
          continue;       // Cxn does not exist or is not modeled yet (e.g. copy paste in progress)
        // Only connections with a structure-building source count. Corona connections never use up
        // the inbound limit.
        if (cxn.GetSourceShapes().Any(s => s.IsStructureBuilding()))   // we want to know the number of structure building sources
          retVal++;
      }

      // N->N
      return retVal;
    }

    private static Int32 CountValidStructureBuildingTargets(IShape shape, IMethod method)
    {
      if (shape == null) throw new ParameterException("shape", "CountValidStructureBuildingTargets");

      var retVal = 0;
      var cxns = shape.GetTargetShapes();
      foreach (var cxn in cxns)
      {
        if (cxn.Item == null || method.MethodEntryComparer.Equals(INVALID_CXN_ITEM_TYPE, cxn.Item.Type))
          continue;       // Cxn does not exist or is not modeled yet (e.g. copy paste in progress)
        // Only connections with a structure-building target count. Corona connections never use up
        // the outbound limit.
        if (cxn.GetTargetShapes().Any(s => s.IsStructureBuilding()))       // we want to know the number of structure building targets
          retVal++;
      }

      // N->N
      return retVal;
    }

    /// <summary>
    /// Walks from a peripheral shape toward the nearest structure-building shape. After the first
    /// step the walk keeps one direction: a source branch only follows further sources and a target
    /// branch only further targets, so it never turns back through the shape it came from. Sources
    /// are tried before targets, and the first hit wins.
    /// </summary>
    private static IShape GetCenterOfCoronaIntern(this IShape shape, Direction direction, Int32 distCount)
    {
      if (shape.IsStructureBuilding())
        return shape;
      // The depth cap stops the walk on long chains or cycles of peripheral shapes. A start shape
      // at distance 0 may take up to eleven hops before the walk gives up and returns null.
      if (distCount > 10)
        return null;

      // next step
      distCount++;
      // Direction.Both at the entry allows both branches. A recursive call passes Source or
      // Target, which disables the opposite branch.
      if (direction != Direction.Target)
      {
        foreach (var source in shape.GetSourceShapes())
        {
          var center = source.GetCenterOfCoronaIntern(Direction.Source, distCount);
          if (center != null)
            return center;
        }
      }
      if (direction != Direction.Source)
      {
        foreach (var target in shape.GetTargetShapes())
        {
          var center = target.GetCenterOfCoronaIntern(Direction.Target, distCount);
          if (center != null)
            return center;
        }
      }

      return null;
    }

    /// <summary>
    /// Returns all corona shapes in the given shapes
    /// </summary>
    /// <param name="shape"></param>
    /// <param name="visited"></param>
    /// <returns></returns>
    private static IEnumerable<IEntity> GetCoronaEntitiesRecursive(this IShape shape, Dictionary<IPrimaryKey, IEntity> visited)
    {
      // Collects the corona around a shape: every corona shape or connection reachable through
      // corona shapes and corona edges. The visited dictionary is shared across the recursion and
      // is also the result.
      if (shape == null) throw new ParameterException("shape", "GetCoronaEntitiesRecursive");

      if (visited == null) visited = new Dictionary<IPrimaryKey, IEntity>();

      // A shape already in visited ends the recursion. This check is what stops cycles between
      // connections and shapes.
      if (!visited.ContainsKey(shape.PrimaryKey))
      {
        // A structure-building start shape is not added itself, but its neighbours are still
        // searched. That is how the corona around a structure shape is found.
        if (IsCoronaShape(shape) || shape.Item.Kind == ItemKind.CXN)
        {
          // PrimaryKey of item differs from PK of shape with cxns
          visited.TryAdd(shape.Item.PrimaryKey, shape.Item);
          visited.Add(shape.PrimaryKey, shape);
        }
      }
      else
        return visited.Values;

      // Search source and target shapes

      var functions = new List<Func<IShape, IEnumerable<IShape>>> { (s => s.GetSourceShapes()), (s => s.GetTargetShapes()) };

      foreach (var function in functions)
      {
        var csShape = shape;
        // Only corona objects and corona edges are followed, so the walk never crosses into
        // another structure-building shape and its corona.
        foreach (var cs in function(csShape).Where(s => s.IsCoronaObject() || s.IsCoronaEdge()))
          GetCoronaEntitiesRecursive(cs, visited);
      }


      return visited.Values;
    }
  }
}
