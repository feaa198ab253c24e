/*
 * Lets users edit the structure-building shapes of a diagram as rows of a table, and handles
 * listing, inserting, removing and linking them. Listing reads the shapes of a proxy's mapped
 * diagram and pairs each one with its newest release version where one exists. Insert creates a
 * shape and possibly release-cycle entities, names them, and links the new shape to the parent
 * shape through TryConnect, ConnectBetween, Connect and Disconnect. Remove either takes interface
 * shapes out of the hierarchy or deletes whole subtrees while keeping entities other proxies still
 * need. Each change runs in its own TransactionScope and is committed only after every step has
 * run.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.MethodHelper;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.PermissionHelper;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.ShapeHelper;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.ShapeUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.UserUtility;
using static Evvitor.LinqUtility;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Provides methods to deal with 
    /// <see cref="FacetType"/>s
    /// in terms of shapes.
    /// </summary>
    /// <seealso cref="FacetViewDataSourceBase" />
    /// <seealso cref="IFacetViewDataSource" />
    public class TableEditorDataSource : FacetViewDataSourceBase
    {
        /// <summary>
        /// Passes the settings through to the base data source; this class adds no state of its
        /// own.
        /// </summary>
        public TableEditorDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        /// <inheritdoc />
        public override bool DisableSortingOnSelect => false;

        /// <inheritdoc />
        public override IEnumerable<ProxyBase> GetRootProxies(ContextToken token, ProxyBase proxy, Paging paging)
        {
            // The root level gives the same list as any other level, so a diagram proxy's
            // structure-building shapes become the top rows.
            return GetProxies(token, proxy, paging);
        }

        /// <inheritdoc />
        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            // The permission check runs first, so a caller without rights gets null instead of an
            // exception, even for a blank type.
            if (!CanInsert(token, proxy, type))
            {
                return null;
            }

            ValidateToken(token);

            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException(nameof(type), "Insert");
            }

            var storage = Context.Storage;
            var method = Context.Method;
            var ruleSet = Context.RuleSet;

            // An unknown shape type key gives null instead of throwing, unlike a blank one.
            if (!method.ShapeTypes.ContainsKey(type))
            {
                return null;
            }

            using (var scope = new TransactionScope(storage))
            {
                var shapeType = method.ShapeTypes[type];
                // The parent shape's diagram is used when there is one; otherwise the diagram
                // mapped to the proxy itself is used.
                var diagram = proxy.DefiningShape?.Diagram ?? proxy.GetMappedDiagram();
                var indices = diagram.GetShapes().Select(s => s.ZIndex);
                // The new shape goes above every existing one. For example, ZIndex values 300 and
                // 500 give 600, and an empty diagram gives 100.
                var maxIndex = indices.IsEmpty() ? 100 : indices.Max() + 100;

                ProxyBase newProxy = null;
                // Takes the first item type whose mapping for this diagram type lists the
                // requested shape key. The order of ItemTypes.Values therefore decides which one
                // wins when several item types match.
                var itemType = method.ItemTypes.Values
                    .FirstOrDefault(i => i != null && i.DiagramMappings.TryGetValue(diagram.Type, out var mapping) && mapping.Shapes.ContainsKey(type));
                if (itemType == null)
                {
                    return null;
                }

                var elementType = ruleSet.GetElementType(itemType);

                var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                var releaseElementType = releaseBehaviour.GetReleaseCycleElementType(itemType.Key);

                // A plain shape is created when the item type has no element type, when its
                // element type belongs to another facet than the token's, or when it has no
                // release-cycle element type. Only otherwise are release-cycle entities created.
                if (elementType == null || elementType.FacetType != token.Facet.Type || releaseElementType == null)
                {
                    var newShapeEntities = MethodHelper.CreateTransientNewShape(method, storage, shapeType, diagram, maxIndex)
                        .ToList();

                    storage.StoreWithDependencies(newShapeEntities);

                    // CreateTransientNewShape may return several entities, and only the first
                    // IShape among them becomes the proxy's shape.
                    var newShape = newShapeEntities.OfType<IShape>().First();
                    newProxy = ProxyBase.GetOrCreate(token.Context, newShape);
                    newProxy.HierarchicalShape = newShape;
                }
                else
                {
                    // The release-cycle entities are created first so that the new shape can be
                    // placed in their element container.
                    newProxy = releaseBehaviour.CreateReleaseCycleElementTypeEntities(token.Context, elementType, title);

                    var newShapeEntities = MethodHelper.CreateTransientNewShape(method, storage, shapeType, diagram, maxIndex, releaseBehaviour.GetElementContainer(newProxy.PrimaryEntity))
                        .ToList();

                    storage.StoreWithDependencies(newShapeEntities);

                    // Builds the proxy again so that it pairs the release entity with the newly
                    // stored shape instead of the bare entity.
                    newProxy = ProxyBase.Get(token.Context, newProxy.PrimaryEntity, newShapeEntities.OfType<IShape>().First());

                    // Only release-cycle elements are registered as children of the diagram's
                    // proxy; plain shapes are not.
                    AddChildRelation(token, ProxyBase.Get(token.Context, diagram), newProxy);
                }

                // A blank or whitespace title makes the name the item type's localized display
                // name, computed per culture.
                if (string.IsNullOrWhiteSpace(title))
                {
                    StorageUtility.SetInitialNamingAttributeValue(newProxy.PrimaryEntity, (culture) => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(itemType, storage, culture));
                }
                else
                {
                    StorageUtility.SetInitialNamingAttributeValue(newProxy.PrimaryEntity, title);
                }

                // Linking happens only when both sides are shapes, so inserting under a bare
                // diagram proxy creates an unconnected shape.
                if (proxy.DefiningShape != null && newProxy.DefiningShape != null)
                {
                    // Tries first to place the new shape between the parent and its first
                    // follower, and falls back to a direct parent-to-new link.
                    TryConnect(proxy.DefiningShape, newProxy.DefiningShape);
                    ShapeHelper.CopyLaneRelevantCoronaShapes(proxy.DefiningShape, token.Context, token.Role, token.User, newProxy.DefiningShape);
                }

                PermissionHelper.SetPermissionRedirectForNewProxy(newProxy);

                // Runs after the new shape and any connections exist, so the indices include them
                // before the commit.
                StorageUtility.UpdateStructureZIndices(diagram);

                scope.Commit();

                return newProxy;
            }
        }

        /// <inheritdoc />
        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            if (proxy == null)
            {
                // A null proxy throws here, before CanRemove, unlike CanRemoveInternal, which
                // returns false for null.
                throw new ParameterException(nameof(proxy), "Remove");
            }

            if (!CanRemove(token, proxy))
            {
                return false;
            }

            using (var transaction = new TransactionScope(token.Context.Storage))
            {
                var shape = proxy.DefiningShape;

                // An interface shape is only taken out of the hierarchy, and nothing is deleted.
                if (shape.IsInterfaceShape())
                {
                    RemoveFromHierarchy(token, proxy);
                }
                else
                {
                    // Collects the proxy and its descendants, so that deletion covers the whole
                    // subtree.
                    var allProxies = GetChildEntitiesRecursive(token, proxy, true)
                                    .Select(e => ProxyBase.Get(token.Context, e))
                                    .ToList();

                    // Splits the subtree: proxies returned by GetDeletableProxies are deleted, and
                    // the rest are only detached.
                    var proxiesWithRelations = GetDeletableProxies(token, allProxies).ToList();
                    foreach (var p in allProxies.Except(proxiesWithRelations))
                    {
                        // A proxy whose parent may not be removed stays where it is, which leaves
                        // that parent's structure in place.
                        var parentProxy = GetParentProxy(token, p);
                        if (parentProxy != null && !CanRemove(token, parentProxy))
                        {
                            continue;
                        }

                        RemoveFromHierarchy(token, p);
                    }

                    // Tasks attached to each deleted primary entity are cleared before the
                    // entities go.
                    var behavior = token.Context.Behaviours.TaskBehaviour;
                    foreach (var p in proxiesWithRelations)
                    {
                        behavior.DeleteTasks(p.PrimaryEntity);
                    }

                    // The primary and secondary entities of every detached proxy are passed as
                    // entities to keep, so that they survive the deletion of shared parts.
                    var entitiesToKeep = allProxies.Except(proxiesWithRelations).SelectMany(p => p.SecondaryEntities.Union(StorageUtility.YieldThis<IEntity>(p.PrimaryEntity)));
                    var allEntitiesToDelete = proxiesWithRelations.SelectMany(p => GetEntitiesToDelete(token, p, entitiesToKeep));

                    // Structure-building shapes heal their connections before deletion, so that
                    // their neighbours stay linked.
                    foreach (var structureBuildingShape in allEntitiesToDelete.OfType<IShape>().Where(s => ShapeUtility.IsStructureBuilding(s, null)))
                    {
                        structureBuildingShape.DeleteAndHealStructureBuildingConnections();
                    }

                    token.Context.Storage.Delete(allEntitiesToDelete);
                }

                transaction.Commit();
            }

            return true;
        }

        /// <summary>
        /// Adds no rule of its own; the base decides whether the parent may change.
        /// </summary>
        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            return base.CanChangeParentInternal(token, proxy);
        }

        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            // Always allows insertion at this level. Insert itself still returns null for unknown
            // shape types or shapes no item type maps.
            return true;
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // Removal needs a valid token, with edit permissions when EditPermissionsRequired says
            // so.
            if (!TryValidateToken(token, EditPermissionsRequired(token)))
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

            var releaseBehaviour = Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour != null)
            {
                // When a release behaviour exists, its CanDelete result alone decides: removal is
                // allowed when that result is not its type's default value.
                return releaseBehaviour.CanDelete(token, proxy.PrimaryEntity) != default;
            }

            return true;
        }
        /// <summary>
        /// Offers the shape types that can follow the proxy's shape in its lane flow, all under the
        /// single New direction key.
        /// </summary>
        protected override IDictionary<CandidateDirection, IEnumerable<IType>> GetInsertableDynamicTypesInternal(ContextToken token, ProxyBase proxy)
        {
            var releaseRuntimeBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            var method = token.Context.Method;
            var parentShape = proxy.DefiningShape;
            var context = token.Context;
            var parentDiagram = proxy.DefiningShape?.Diagram;
            // A proxy with no parent diagram, or one the release behaviour marks read-only, gets
            // the base result.
            if (parentDiagram == null || releaseRuntimeBehaviour.IsReadOnly(parentDiagram))
            {
                return base.GetInsertableDynamicTypesInternal(token, proxy);
            }

            var lane = MethodHelper.FindItemType(method, parentShape.Type);
            var diagramType = method.DiagramTypes[parentDiagram.Type];
            var diagramShapes = parentDiagram.GetShapes();

            var returnValue = new Dictionary<CandidateDirection, IEnumerable<IType>>();
            var newCandidates = new List<IShapeType>();

            // Counts the structure-building shapes connected before this shape. Connection shapes
            // of type ETX_INVALID are skipped, and each remaining connection gives its first
            // source shape.
            var sourceLanes = parentShape.GetSourceShapes().Where(c => c.Type != "ETX_INVALID").Select(c => c.GetSourceShapes().FirstOrDefault()).ExcludeNullValues().Where(s => MethodHelper.IsStructureBuildingShape(token.Context.Method, s)).ToList();
            var inboundCount = sourceLanes.Count;

            // Counts the structure-building shapes connected after this shape, in the same way,
            // using the first target shape of each connection.
            var targetLanes = parentShape.GetTargetShapes().Where(c => c.Type != "ETX_INVALID").Select(c => c.GetTargetShapes().FirstOrDefault()).ExcludeNullValues().Where(s => MethodHelper.IsStructureBuildingShape(token.Context.Method, s)).ToList();
            var outboundCount = targetLanes.Count;

            // Both counts are passed reduced by one to the check for further outgoing connections.
            if (MethodHelper.AreOutboundConnectionsPossible(token.Context.Method, proxy.DefiningShape, outboundCount - 1, inboundCount - 1))
            {
                // This Lane allows potentially outgoing connection, get all Target Lanes
                var allowedTargetLanes = lane.TargetItemTypes.Values;
                // Only target item types that are mapped to this diagram type are considered.
                foreach (var targetLane in allowedTargetLanes)
                {
                    if (targetLane.DiagramMappings.ContainsKey(diagramType.Name))
                    {
                        // From the target lane's ordered connections, takes those whose SourceKey
                        // is this lane's name and loads the item type named by each TargetKey.
                        var sourceLanesOfTargetLane = targetLane.OrderedConnections
                                                .Where(x => x.SourceKey == lane.Name)
                                                .Select(x => context.Method.ItemTypes.GetValue(x.TargetKey));

                        foreach (var sourceLaneOfTargetLane in sourceLanesOfTargetLane)
                        {
                            // Matches shape types by name and yields the diagram type's own shape
                            // type objects, keeping only types that this diagram type knows.
                            var joinedShapeTypes =
                                sourceLaneOfTargetLane.ShapeTypes.Values.Join(
                                diagramType.ShapeTypes.Values,
                                outer => outer.Name,
                                inner => inner.Name,
                                (inner, outer) => outer
                                );
                            foreach (var possibleShapeType in joinedShapeTypes)
                            {
                                // Check if the lane can have another activity with the ShapeType
                                if (IsValidNewShape(diagramShapes, diagramType, possibleShapeType, sourceLaneOfTargetLane))
                                {
                                    // The same shape type can be added more than once when it is
                                    // reachable through several lanes.
                                    newCandidates.Add(possibleShapeType);
                                }
                            }
                        }
                    }
                }
            }

            // The New key is always present, even when the list is empty; candidates are sorted by
            // SortOrder.
            returnValue.Add(CandidateDirection.New, newCandidates.OrderBy(r => r.SortOrder));
            return returnValue;
        }

        protected override IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypesInternal(ContextToken token, bool editPermissionsRequired, bool creationPermissionsRequired)
        {
            var result = new Dictionary<string, IEnumerable<IType>>();

            // An invalid token gives an empty dictionary instead of throwing.
            if (!TryValidateToken(token))
            {
                return result;
            }

            var method = token.Context.Method;

            foreach (var elementType in this.Facet.Type.ElementTypesByPrimaryType)
            {
                // Because && binds tighter than ||, an element type qualifies if the roles allow
                // it, or if the architectural permissions feature is active and the type is
                // architectural.
                if (UserUtility.IsValidByRoles(elementType.Value, token, true, true) ||
                    token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") && elementType.Value.IsArchitectural)
                {
                    var mappings = elementType.Value.OrderedMappings
                                                    .Where(m => m.Type.Equals(ElementMappingType.Diagram))
                                                    .Select(m => m.EntityTypeString)
                                                    .Distinct();
                    foreach (var mapping in mappings)
                    {
                        // Keyed by diagram entity type string. A later element type with the same
                        // mapping replaces the earlier entry. The value holds shape types that are
                        // structure-building, available in modelling and have MinInbound 0, so
                        // they can start a flow with no incoming connection.
                        result[mapping] = method.ItemTypes.Values.Where(itemType => itemType.DiagramMappings.ContainsKey(mapping))
                                            .SelectMany(itemType => itemType.DiagramMappings[mapping].OrderedShapes)
                                            .Where(shapeRef => shapeRef.IsStructureBuilding && shapeRef.IsAvailableInModelling && shapeRef.MinInbound == 0)
                                            .Select(shapeRef => method.ShapeTypes[shapeRef.Key]);
                    }
                }
            }

            return result;
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            ValidateToken(token);

            // A null proxy or one with no mapped diagram gives an empty sequence.
            var parentDiagram = proxy?.GetMappedDiagram();
            if (parentDiagram == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // Connection items, whose Kind is CXN, are excluded even when their shape counts as
            // structure-building.
            var structureBuildingShapes = parentDiagram.GetShapes().Where(s => s.IsStructureBuilding() && s.Item.Kind != ItemKind.CXN);
            // The query is deferred, so the shapes are read and proxies selected only when the
            // caller enumerates.
            var proxies = structureBuildingShapes.Select(s => SelectProxy(token, s));

            return proxies;
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            if (!TryValidateToken(token))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // The id is taken as an origin key. An empty id or an unknown key gives null.
            var entity = StorageUtility.LoadByOriginKey<IEntity>(this.Context.Storage, id);
            if (entity == null)
            {
                return null;
            }

            return ProxyBase.Get(token.Context, entity);
        }

        protected ProxyBase SelectProxy(ContextToken token, IShape shape)
        {
            // For an item that is the element container of its release-cycle element type, the row
            // shows the last version entity, attached to the same shape.
            if (token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(shape.Item.Type, out var releaseCycleElementType)
                && releaseCycleElementType.IsElementContainer(shape.Item))
            {
                var lastVersion = token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(shape.Item, token, LastVersionStrategy.DetectFromRole);
                if (lastVersion != null)
                {
                    return ProxyBase.Get(token.Context, lastVersion, shape);
                }
            }

            // Used when there is no release type, the item is not a container, or no last version
            // is found.
            return ProxyBase.Get(token.Context, shape);
        }

        /// <summary>
        /// Links source to target with a new connection item and shape, placed on their shared
        /// diagram.
        /// </summary>
        private bool Connect(IShape source, IShape target)
        {
            // Refuses nulls and pairs that are already connected in either direction through
            // GetConnectedShapes.
            if (source == null ||
                target == null ||
                ShapeUtility.GetConnectedShapes(source).Any(s => s.PrimaryKey.Equals(target.PrimaryKey)))
            {
                return false;
            }

            if (!source.Diagram.PrimaryKey.Equals(target.Diagram.PrimaryKey))
            {
                return false;
            }

            var storage = source.Storage;
            var method = source.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            var sourceTargets = ShapeUtility.GetConnectedTargetShapes(source);
            var targetSources = ShapeUtility.GetConnectedSourceShapes(target);

            // The method configuration must allow another outgoing link on the source and another
            // incoming link on the target.
            if (!MethodHelper.AreOutboundConnectionsPossible(method, source) || !MethodHelper.AreInboundConnectionsPossible(method, target))
            {
                return false;
            }

            using (var transaction = new TransactionScope(storage))
            {
                var cxnType = MethodHelper.GetPossibleConnection(method, source.Diagram, source, target);
                if (cxnType != null)
                {
                    // check if another connection of the same type with the source already exists
                    if (!target.GetSourceShapes().Any(s => s.Item.Type == cxnType.Name && s.GetSourceShapes().Any(i => i.Item.PrimaryKey.Equals(source.PrimaryKey))))
                    {
                        var newCxnEntities = MethodHelper.CreateTransientNewConnectionShape(method, storage, cxnType, source.Diagram)
                            .ToList();

                        var newCxn = newCxnEntities.FindFirst<IStorable, IItem>();
                        // The item is stored before its source and target items are attached, and
                        // the shape is handled the same way below.
                        storage.StoreWithDependencies(newCxn);
                        newCxn.AddSourceItem(source.Item);
                        newCxn.AddTargetItem(target.Item);

                        var newShape = newCxnEntities.FindFirst<IStorable, IShape>();
                        storage.StoreWithDependencies(newShape);
                        newShape.AddSourceShape(source);
                        newShape.AddTargetShape(target);
                    }
                }

                transaction.Commit();
            }

            // Returns true once the checks pass, whether or not a connection type was found and
            // created.
            return true;
        }

        /// <summary>
        /// Inserts target after source, in front of the shape that source currently leads to. For
        /// example, with A→C, calling this with A and B runs Disconnect(A,C), Connect(A,B) and
        /// Connect(B,C).
        /// </summary>
        private bool ConnectBetween(IShape source, IShape target)
        {
            if (source == null ||
                target == null ||
                ShapeUtility.GetConnectedShapes(source).Any(s => s.PrimaryKey.Equals(target.PrimaryKey)))
            {
                return false;
            }

            if (!source.Diagram.PrimaryKey.Equals(target.Diagram.PrimaryKey))
            {
                return false;
            }

            var storage = source.Storage;
            var method = source.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            // Structure-building shapes reached through source's outgoing connections, skipping
            // ETX_INVALID connection shapes; only the first is re-linked.
            var inbounds = source.GetTargetShapes().Where(c => c.Type != "ETX_INVALID")
                                                    .Select(c => c.GetTargetShapes().FirstOrDefault())
                                                    .ExcludeNullValues()
                                                    .Where(s => s.IsStructureBuilding())
                                                    .ToList();

            // Structure-building shapes that lead into target through its incoming connections.
            var outbounds = target.GetSourceShapes().Where(c => c.Type != "ETX_INVALID")
                                                    .Select(c => c.GetSourceShapes().FirstOrDefault())
                                                    .ExcludeNullValues()
                                                    .Where(s => s.IsStructureBuilding())
                                                    .ToList();

            var outboundLaneConnectionType = MethodHelper.GetPossibleConnection(method, source.Diagram, source, target);
            // Both legs need a connection type: source to target, and target to the first shape
            // that source currently leads to.
            var inboundLaneConnectionType = MethodHelper.GetPossibleConnection(method, source.Diagram, target, inbounds.FirstOrDefault());

            if (outboundLaneConnectionType == null || inboundLaneConnectionType == null)
            {
                return false;
            }

            // The current counts, each reduced by one, must still allow the source's outgoing link
            // and the target's incoming link.
            if (!MethodHelper.AreOutboundConnectionsPossible(method, source, inbounds.Count - 1))
            {
                return false;
            }

            if (!MethodHelper.AreInboundConnectionsPossible(method, target, outbounds.Count - 1))
            {
                return false;
            }

            // Disconnect source from inbound junk
            Disconnect(source, inbounds.FirstOrDefault());

            // Connect source to target
            Connect(source, target);

            // Connect target to inbound junk
            Connect(target, inbounds.FirstOrDefault());

            return true;
        }

        private bool Disconnect(IShape source, IShape target)
        {
            if (source == null || target == null)
            {
                return false;
            }

            // Collects the items of source's outgoing connection shapes whose target item is the
            // target's item.
            var connection = source.GetTargetShapes()
                .Where(c => c.GetTargetShapes().Any(s => s.Item.PrimaryKey.Equals(target.Item.PrimaryKey)))
                .Select(s => s.Item);

            if (connection != null)
            {
                // Deletes those connection items; the shapes at both ends remain.
                source.Storage.Delete(connection);
                return true;
            }

            return false;
        }

        private bool IsValidNewShape(IEnumerable<IShape> diagramShapes, IDiagramType diagramType, IShapeType shapeType, IItemType itemType)
        {
            // Fails when the item type has no mapping for this diagram type, or that mapping lacks
            // the shape type.
            if (!itemType.DiagramMappings.TryGetValue(diagramType.Name, out var diagramMapping)
                || !diagramMapping.Shapes.TryGetValue(shapeType.Key, out var shapeRef))
            {
                return false;
            }

            var isSingleton = shapeRef?.IsSingleton == true;
            var isStructureBuilding = shapeRef?.IsStructureBuilding == true;
            var isAvailableInModelling = shapeRef?.IsAvailableInModelling == true;
            // A singleton shape type is allowed only while the diagram has no shape of that type
            // yet; other types are always allowed here.
            var nonSingletonAvailable = isSingleton
                                        ? diagramShapes.Where(s => s.Type == shapeType.Name).Count() == 0
                                        : true;

            // The shape must also be structure-building and available in modelling.
            return nonSingletonAvailable && isStructureBuilding && isAvailableInModelling;
        }

        private bool TryConnect(IShape source, IShape target)
        {
            // Tries ConnectBetween first and calls Connect only if it does not succeed.
            if (ConnectBetween(source, target))
            {
                return false;
            }

            return Connect(source, target);
        }
    }
}
