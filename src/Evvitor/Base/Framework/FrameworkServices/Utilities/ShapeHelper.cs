/*
 * Provides shape extension helpers for a diagram model: copying lane-relevant corona shapes
 * between items or their pools, copying pool origin keys, and ordering shapes by sequence number
 * and Z-index. CopyLaneRelevantCoronaShapes resolves the versioned items and association diagrams,
 * then picks source and target endpoints before calling CopyLaneRelevantCoronaShape, which creates
 * and connects the copies inside one storage transaction. Sequence numbers come from
 * GetSequenceNo, which reads an attribute on the shape's item or child diagram.
 * GetMinSequenceNumberOfDirectSuccessors and SortSeqNoZIndex build on GetSequenceNo to order
 * shapes. Pool data is reached through a related-entities context found in the detail view's
 * groups.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static class ShapeHelper
    {
        public const string DEFAULT_LANE_KEY = "00002222-4444-6666-8888-AAAACCCCFFFF";
        /// <summary>
        /// Attribute type that both shapes must allow before pool origin keys are copied; it is
        /// also matched against the relation attribute when the pools context is searched for.
        /// </summary>
        private const string POOL_ATTRIBUTE_TYPE = "ATX_BPMN_POOLS";
        public const string SHAPE_TYPE_DIAGRAM_NOTE = "STX_DIAGRAM_NOTE";

        /// <summary>
        /// Returns true when, for any connection type of the shape, the item type's mapping for
        /// this diagram type holds that connection shape as a lane-relevant corona connection. If
        /// there are no connection types at all, the initial true value is returned unchanged.
        /// </summary>
        public static bool CheckLaneRelevanceByMethod(this IShape shape, IMethod method, IDiagram diagram, ConnectedItemsContext connectedItemsContext = null)
        {
            if (method == null)
            {
                return false;
            }
            if (diagram == null)
            {
                return false;
            }
            if (shape == null)
            {
                return false;
            }
            // The list pairs connected item type with connection shape type. One item type may
            // occur with several connection shape types, and each pair is checked below.
            List<KeyValuePair<string, string>> connectionTypes = shape.GetTargetShapes().Union(shape.GetSourceShapes()).Where(s => s.Item != null).Select(s => new KeyValuePair<string, string>(s.Item.Type, s.Type)).Distinct().ToList();

            // Relation filters of the context add item types that the shape is not yet connected
            // to, so relevance can hold before such a connection exists; item types already
            // present are not added again.
            if (connectedItemsContext != null)
            {
                foreach (var rel in connectedItemsContext.RelationFilters)
                {
                    if (!connectionTypes.Any(c => c.Key == rel.Key))
                    {
                        var connectionShape = MethodHelper.GetShapeType(method, diagram.Type, rel.Key);
                        if (connectionShape != null)
                            connectionTypes.Add(new KeyValuePair<string, string>(rel.Key, connectionShape.Key));
                    }
                }
            }

            var containsLaneRelevanceByMethod = true;
            foreach (var connectionType in connectionTypes)
            {
                // Each pass overwrites the flag, so the loop stops at the first match; without the
                // break, a later non-matching pair would reset it to false.
                containsLaneRelevanceByMethod = MethodHelper.GetItemType(method, connectionType.Key).DiagramMappings.FirstOrDefault(m => m.Key == diagram.Type && m.Value.Shapes.Any(s => s.Key == connectionType.Value && s.Value.Type == ShapeRefType.LaneRelevantCoronaConnection)).Value != null;
                if (containsLaneRelevanceByMethod)
                {
                    break;
                }
            }

            return containsLaneRelevanceByMethod;
        }

        /// <summary>
        /// Returns false for a null source or an empty type set, but throws for a null target. The
        /// result is true only if at least one copy ended up connected and stored.
        /// </summary>
        public static bool CopyLaneRelevantCoronaShape(this IShape sourceShape, IShape targetShape, HashSet<string> laneRelevantShapeTypes)
        {
            if (sourceShape == null)
            {
                return false;
            }

            if (targetShape == null)
            {
                throw new ParameterException("targetShape", "CopyLaneRelevantCoronaShape");
            }
            if (laneRelevantShapeTypes.IsEmpty())
            {
                return false;
            }

            // copying shape
            var storage = sourceShape.Storage;
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            var sourceShapeDiagram = sourceShape.Diagram;
            var targetShapeDiagram = targetShape.Diagram;

            // The same type set serves as both the source and the target filter, and only corona
            // shapes among the connected shapes are copied.
            var laneRelevantCopyCoronas = sourceShape
                                             .GetConnectedShapes(laneRelevantShapeTypes, laneRelevantShapeTypes)
                                             .Where(s => s.IsCoronaShape());

            bool copied = false;

            // All creates, deletes and stores share one transaction that is committed after the
            // loop, so copies that were rejected and deleted stay within the same commit.
            using (TransactionScope transaction = new TransactionScope(storage))
            {
                foreach (var s in laneRelevantCopyCoronas)
                {
                    var newShape = MethodHelper.CreateNewShape(method, storage, s.Type, targetShapeDiagram, 0, s.Item);
                    // The connection shape that links corona s to the source shape gives the
                    // connection type to reproduce between the copy and the target.
                    var originConnectionShape = s.GetSourceShapes().Union(s.GetTargetShapes()).Intersect(sourceShape.GetSourceShapes().Union(sourceShape.GetTargetShapes())).First();

                    // The direction from target to copy is tried first; the reverse direction is
                    // used only when the method allows no connection the first way.
                    if (MethodHelper.GetPossibleConnection(method, targetShapeDiagram, targetShape, newShape, originConnectionShape.Type) != null)
                    {
                        ShapeUtility.CreateConnection(targetShape, newShape, originConnectionShape.Type);
                    }
                    else if (MethodHelper.GetPossibleConnection(method, targetShapeDiagram, newShape, targetShape, originConnectionShape.Type) != null)
                    {
                        ShapeUtility.CreateConnection(newShape, targetShape, originConnectionShape.Type);
                    }
                    else
                    {
                        // When neither direction is allowed, the new shape is deleted and does
                        // not count as copied.
                        storage.Delete(newShape.PrimaryKey);
                        continue;
                    }
                    storage.StoreWithDependencies(newShape);
                    copied = true;
                }

                transaction.Commit();
            }
            return copied;
        }

        /// <summary>
        /// Chooses the endpoints and copies lane-relevant coronas between them. An endpoint is the
        /// center shape (the pool) of its item's association diagram when its connected-items
        /// context says Global or Auto, and is otherwise the given shape itself.
        /// </summary>
        public static void CopyLaneRelevantCoronaShapes(this IShape sourceShape, IContext context, Role role, IUser user, IShape targetShape)
        {
            if (context == null) { return; }
            if (sourceShape == null) { return; }
            if (targetShape == null) { return; }

            var releaseService = context.Behaviours.ReleaseBehaviour;

            var sourceProxy = ProxyBase.Get(context, sourceShape);
            var targetProxy = ProxyBase.Get(context, targetShape);
            var sourceItem = sourceProxy.PrimaryEntity;
            var targetItem = targetProxy.PrimaryEntity;
            // When the release cycle type supports versions, the version entity for this role and
            // user is used in place of the primary entity, so the association diagram is taken
            // from that version.
            if (releaseService.GetReleaseCycleElementType(sourceProxy.PrimaryEntity)?.SupportsVersions ?? false)
            {
                sourceItem = releaseService.GetVersionEntity(sourceProxy.PrimaryEntity, role, user);
            }
            if (releaseService.GetReleaseCycleElementType(targetProxy.PrimaryEntity)?.SupportsVersions ?? false)
            {
                targetItem = releaseService.GetVersionEntity(targetProxy.PrimaryEntity, role, user);
            }
            sourceItem.TryGetOrCreateAssociationDiagram(out var sourceDiagram);
            targetItem.TryGetOrCreateAssociationDiagram(out var targetDiagram);

            var method = context.Method;

            var sourceDiagramType = sourceShape.Diagram.Type;
            // Gathers every shape key that any item type maps, for the source diagram type, as a
            // lane-relevant corona or a lane-relevant corona connection.
            var laneRelevantShapeTypes = new HashSet<string>(method.ItemTypes.Values
                                                                 .Where(i => i.DiagramMappings.ContainsKey(sourceDiagramType))
                                                                 .Select(i => i.DiagramMappings[sourceDiagramType])
                                                                 .SelectMany(d => d.OrderedShapes)
                                                                 .Where(s => s.Type.In(ShapeRefType.LaneRelevantCorona, ShapeRefType.LaneRelevantCoronaConnection))
                                                                 .Select(s => s.Key)
                                                                 );

            // Item types that own at least one of those lane-relevant shapes in the source diagram
            // type; these select the connected-items contexts below.
            var laneRelevantItemTypes = new HashSet<string>(method.ItemTypes
                                              .Where(i => i.Value.DiagramMappings.TryGetValue(sourceDiagramType, out var d) &&
                                                          d.OrderedShapes.Any(s => s.Key.In(laneRelevantShapeTypes) &&
                                                                                   s.Type.In(ShapeRefType.LaneRelevantCorona, ShapeRefType.LaneRelevantCoronaConnection)))
                                              .Select(i => i.Key));

            ConnectedItemsContext targetConnectedItemsContext = FindConnectedItemsContext(context, targetItem, laneRelevantItemTypes);
            ConnectedItemsContext sourceConnectedItemsContext = FindConnectedItemsContext(context, sourceItem, laneRelevantItemTypes);

            var sourcePools = sourceDiagram.GetCenterShape();

            var targetPools = targetDiagram.GetCenterShape();

            // Copying to the pool requires a pool shape and a context whose location is Global or
            // Auto; for an interface shape the location must also not be Local.
            bool copySourceToPool = sourcePools != null && sourceConnectedItemsContext != null
                                        && (!sourceShape.IsInterfaceShape() || sourceConnectedItemsContext.Location != ConnectedItemsContext.ShapeLocation.Local)
                                        && sourceConnectedItemsContext.Location.In(ConnectedItemsContext.ShapeLocation.Global, ConnectedItemsContext.ShapeLocation.Auto);
            bool copyTargetToPool = targetPools != null && targetConnectedItemsContext != null
                                        && (!targetShape.IsInterfaceShape() || targetConnectedItemsContext.Location != ConnectedItemsContext.ShapeLocation.Local)
                                        && targetConnectedItemsContext.Location.In(ConnectedItemsContext.ShapeLocation.Global, ConnectedItemsContext.ShapeLocation.Auto);
            // Example: a source with a Global context and a target without a context give
            // copySourceToPool true and copyTargetToPool false, so the source pool's coronas are
            // copied onto the target shape itself.
            if (copySourceToPool && copyTargetToPool)
            {
                CopyLaneRelevantCoronaShape(sourcePools, targetPools, laneRelevantShapeTypes);
            }
            else if (copySourceToPool && !copyTargetToPool)
            {
                CopyLaneRelevantCoronaShape(sourcePools, targetShape, laneRelevantShapeTypes);
            }
            else if (!copySourceToPool && copyTargetToPool)
            {
                CopyLaneRelevantCoronaShape(sourceShape, targetPools, laneRelevantShapeTypes);
            }
            else if (!copySourceToPool && !copyTargetToPool)
            {
                CopyLaneRelevantCoronaShape(sourceShape, targetShape, laneRelevantShapeTypes);
            }
        }

        /// <summary>
        /// Copies the origin keys stored on the source shape's pools relation to the target proxy.
        /// It returns without change whenever an argument is null, either shape does not allow the
        /// pool attribute, a pools context is missing, or there are no origin keys.
        /// </summary>
        public static void CopyPoolRelevantInfos(this IShape sourceShape, ContextToken token, ProxyBase targetProxy)
        {
            if (sourceShape == null)
            {
                return;
            }
            if (token == null)
            {
                return;
            }
            if (targetProxy == null)
            {
                return;
            }
            if (!sourceShape.IsAttributePossible(POOL_ATTRIBUTE_TYPE))
            {
                return;
            }
            if (targetProxy.DefiningShape == null || !targetProxy.DefiningShape.IsAttributePossible(POOL_ATTRIBUTE_TYPE))
            {
                return;
            }

            var sourceContext = GetPoolsContext(token, sourceShape, out var sourceShapeProxy);
            if (sourceContext == null)
            {
                return;
            }

            var originKeys = sourceContext.GetOriginKeys(sourceShapeProxy);

            if (originKeys.IsEmpty())
            {
                return;
            }

            var targetContext = GetPoolsContext(token, targetProxy.DefiningShape, out var targetShapeProxy);
            if (targetContext == null)
            {
                return;
            }

            targetContext.SetOriginKeys(targetProxy, originKeys);
        }

        /// <summary>
        /// Returns the highest sequence number among non-interface, structure-building shapes of
        /// the same diagram that lie below this shape in Z-order. Example: shapes below with
        /// numbers 3, none and 5 give 5; when no shape below has a number, -1 is returned.
        /// </summary>
        public static int GetMaxSequenceNumberWithSmallerZIndex(this IShape shape)
        {
            if (shape == null)
            {
                throw new ParameterException("shape", "GetMaxSequenceNumberWithSmallerZIndex");
            }

            var maxSeqNo = -1;
            var structureShapes = shape.Diagram.GetShapes().Where(s => !s.IsInterfaceShape()).Where(s => s.IsStructureBuilding()).Where(s => s.ZIndex < shape.ZIndex);
            foreach (var s in structureShapes)
            {
                var seqNo = s.GetSequenceNo();
                if (seqNo != null)
                {
                    maxSeqNo = Math.Max(maxSeqNo, seqNo.Value);
                }
            }

            return maxSeqNo;
        }

        /// <summary>
        /// Returns the shape's own sequence number if it is not an interface shape and has one.
        /// Otherwise it searches the structure-building target shapes that have at most one source,
        /// recursively, and returns the smallest number found, or null when none is found.
        /// </summary>
        public static int? GetMinSequenceNumberOfDirectSuccessors(this IShape shape, HashSet<IShape> visitedShapes = null)
        {
            if (visitedShapes == null)
            {
                visitedShapes = new HashSet<IShape>();
            }

            if (shape == null)
            {
                throw new ParameterException("shape", "GetMinSequenceNumberOfDirectSuccessors");
            }

            // The own number is checked before the visited set, so a numbered shape returns its
            // number even if it was reached before.
            if (!shape.IsInterfaceShape())
            {
                var seqNo = shape.GetSequenceNo();
                if (seqNo != null)
                {
                    return seqNo.Value;
                }
            }

            int? minSeqNo = null;
            // The visited set stops the recursion from looping on cyclic connections; a shape met
            // again adds nothing.
            if (visitedShapes.Contains(shape))
            {
                return minSeqNo;
            }
            visitedShapes.Add(shape);

            foreach (var target in shape.GetConnectedTargetShapes().Where(s => s.IsStructureBuilding()))
            {
                // Targets with several incoming sources are skipped, so only successors reached
                // through this shape alone count.
                if (target.GetSourceShapes().Count() <= 1)
                {
                    var seqNo = target.GetMinSequenceNumberOfDirectSuccessors(visitedShapes);
                    // Null results never replace a number. Example: successors giving null, 7 and
                    // 3 move minSeqNo through null, 7 and then 3.
                    if (minSeqNo == null)
                    {
                        minSeqNo = seqNo;
                    }
                    else if (seqNo != null)
                    {
                        minSeqNo = Math.Min(minSeqNo.Value, seqNo.Value);
                    }
                }
            }

            return minSeqNo;
        }

        /// <summary>
        /// Throws on null arguments, unlike the shape overload, which can also return null when no
        /// proxy exists for the shape.
        /// </summary>
        public static RelatedEntitiesContext GetPoolsContext(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                throw new ParameterException("token", "GetPoolsContext");
            }

            if (proxy == null)
            {
                throw new ParameterException("proxy", "GetPoolsContext");
            }

            return GetPoolsContextInternal(token, proxy);
        }

        public static RelatedEntitiesContext GetPoolsContext(ContextToken token, IShape shape, out ProxyBase shapeProxy)
        {
            if (token == null)
            {
                throw new ParameterException("token", "GetPoolsContext");
            }

            if (shape == null)
            {
                throw new ParameterException("shape", "GetPoolsContext");
            }

            // The proxy is built from the shape's item together with the shape, and it is also
            // handed back to the caller through the out parameter.
            shapeProxy = ProxyBase.Get(token.Context, shape.Item, shape);
            if (shapeProxy == null)
            {
                return null;
            }

            return GetPoolsContextInternal(token, shapeProxy);
        }

        /// <summary>
        /// Looks first at the item's sequence number attribute and then at the child diagram's; a
        /// value on the item wins when both are set.
        /// </summary>
        public static int? GetSequenceNo(this IShape shape)
        {
            if (shape == null)
            {
                return null;
            }

            // try shape's item
            var seqNo = shape.Item.GetAttribute("application/x-sequencenumber", CultureInfo.InvariantCulture);
            if (seqNo != null)
            {
                return (int)seqNo.Value;
            }

            // try to find sequence number via child diagram
            var childDiagram = shape.GetChildDiagram();
            var childDiagramSeqNo = childDiagram?.GetAttribute("application/x-sequencenumber", CultureInfo.InvariantCulture);
            if (childDiagramSeqNo != null)
            {
                return (int)childDiagramSeqNo.Value;
            }

            return null;
        }

        /// <summary>
        /// Orders shapes by their successor-derived sequence number, with Z-index breaking ties.
        /// </summary>
        public static IEnumerable<IShape> SortSeqNoZIndex(this IEnumerable<IShape> source)
        {
            var tuples = new List<ShapeSortTuple>(source.Select(s => new ShapeSortTuple(s)));
            // Shapes without a number take the last number seen in ascending Z-order, or -1 before
            // any number is seen. Example: Z 1 with number 2, Z 2 with none and Z 3 with number 1
            // become 2, 2 and 1, then sort to Z 3, Z 1, Z 2.
            tuples.Sort((t1, t2) => t1.ZIndex.CompareTo(t2.ZIndex));
            var lastSeqNo = -1;
            foreach (var t in tuples)
            {
                if (t.SeqNo != null)
                {
                    lastSeqNo = t.SeqNo.Value;
                }
                else
                {
                    t.SeqNo = lastSeqNo;
                }
            }

            // List.Sort is not stable, so shapes with equal numbers and equal Z-index may come out
            // in any order.
            tuples.Sort((t1, t2) => t1.SeqNo.Value.CompareTo(t2.SeqNo.Value) == 0 ? t1.ZIndex.CompareTo(t2.ZIndex) : t1.SeqNo.Value.CompareTo(t2.SeqNo.Value));

            return tuples.Select(t => t.Shape);
        }

        /// <summary>
        /// Searches the groups of the "Detail" content of the "Detail" view whose filters name the
        /// entity's type and which have a group definition. It returns the first connected-items
        /// context with a related filter and a relation filter for lane-relevant types, or null if
        /// none matches; the two filters may name different types.
        /// </summary>
        private static ConnectedItemsContext FindConnectedItemsContext(IContext context, IEntity entity, HashSet<string> laneRelevantItemTypes)
        {
            var groupDefinitions = context.Views.ViewDefinitions["Detail"].ContentDefinitions["Detail"].OrderedGroups;

            var connectedItemsContexts = groupDefinitions
                .Where(x => x.Filters.Any(f => f.Key == entity.Type) && context.Views.GroupDefinitions.ContainsKey(x.Key))
                .SelectMany(x => context.Views.GroupDefinitions[x.Key].OrderedItems.OfType<ConnectedItemsContext>()
                .Where(cic => laneRelevantItemTypes.Any(t => cic.ContainsRelatedFilter(t)) && laneRelevantItemTypes.Any(t => cic.ContainsRelationFilter(t))));

            var connectedItemsContext = connectedItemsContexts.FirstOrDefault();

            return connectedItemsContext;
        }

        /// <summary>
        /// Builds a detail-view token for the entity's type, extended with the proxy and its
        /// defining shape type, then looks among all group properties for the item whose relation
        /// attribute is the pools attribute. The result is null when there are no groups or no such
        /// property.
        /// </summary>
        private static RelatedEntitiesContext GetPoolsContextInternal(ContextToken token, ProxyBase proxy)
        {
            token = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateDetailViewContextToken(token, proxy.PrimaryEntity.Type.YieldThis()), proxy, proxy.DefiningShape?.Type);

            var groups = token.FacetView.DataSource.GetGroups(token);
            if (groups.IsEmpty())
            {
                return null;
            }

            return groups.SelectMany(g => g.Properties).FirstOrDefault(p => (p.GroupItem as IRelationAttributeContext)?.RelationAttribute == POOL_ATTRIBUTE_TYPE)?.GroupItem as RelatedEntitiesContext;
        }

        /// <summary>
        /// Holds each shape's Z-index and sequence number, computed once, so the sort comparisons
        /// do not walk successors again; SeqNo stays settable because gaps are filled before the
        /// second sort.
        /// </summary>
        private class ShapeSortTuple
        {
            public ShapeSortTuple(IShape shape)
            {
                Shape = shape;
                ZIndex = shape.ZIndex;
                SeqNo = shape.GetMinSequenceNumberOfDirectSuccessors();
            }

            internal int? SeqNo { get; set; }

            internal IShape Shape { get; private set; }

            internal int ZIndex { get; private set; }
        }
    }
}
