/*
 * Builds and queries release cycle diagrams. These are diagrams of one fixed type, linked to an
 * item and tied back to an entity through its origin key. The add methods attach each new shape
 * after the diagram's current leaf shape, or leave it unconnected when there is none. They stamp
 * each shape with the diagram's release version entity and a layer id one above the current
 * maximum, then store it inside a transaction scope while holding a lock on the entity, or on a
 * proxy's origin entity. The query methods read shapes back in layer order and walk connections
 * forwards or backwards to find state event and task shapes. A diagram comes from
 * TryGetOrCreateReleaseCycleDiagram, which the add methods then extend.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Hooks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor
{
    public static class ReleaseCycleDiagramExtensions
    {
        /// <summary>
        /// The diagram type written by TryGetOrCreateReleaseCycleDiagram. IsReleaseCycleDiagramType
        /// compares against it, so it decides which diagrams every other method here will act on.
        /// </summary>
        const string TYPE = "SOLVITRA_RELEASE_CYCLE_STATE";

        /// <summary>
        /// Returns null without touching storage when the diagram is null or the event type is
        /// blank. When stateItem is given, its Type is left as it is and eventItemType is only used
        /// for items created here.
        /// </summary>
        public static IItem? AddReleaseCycleDiagramEvent(this IDiagram releaseCycleDiagram, string eventItemType, Action<IEntity> attributeValueSetter, IItem? stateItem = null)
        {
            if (releaseCycleDiagram == null || string.IsNullOrWhiteSpace(eventItemType)) { return null; }

            using var ts = new TransactionScope(releaseCycleDiagram.Storage);

            var storageRootNode = default(IEntity);

            // For a proxy, the lock is taken on its OriginEntity when there is one, otherwise on
            // the diagram itself. Callers reaching the same entity through that origin then wait
            // for each other.
            if (releaseCycleDiagram is EntityProxy proxy)
                storageRootNode = proxy.OriginEntity;

            if (storageRootNode == null)
                storageRootNode = releaseCycleDiagram;

            lock (storageRootNode)
            {
                if (stateItem == null)
                {
                    // A fresh event item is read-only in every context and belongs to the
                    // diagram's release version entity.
                    stateItem = releaseCycleDiagram.Storage.CreateTransientItem(ItemKind.OBJ);
                    stateItem.Type = eventItemType;
                    stateItem.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);
                    stateItem.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;
                }

                IShape? stateItemShape = null;
                IShape? stateShape = null;
                // Connect on the leaf shape gives back two shapes. Only when there is no leaf, or
                // Connect returns false, is the item added to the diagram without a connection.
                if (!(GetReleaseCycleDiagramLeafShape(releaseCycleDiagram) is IShape leafShape && leafShape.Connect(stateItem, out stateItemShape, out stateShape)))
                    stateItem.AddToDiagram(releaseCycleDiagram, out stateShape);

                if (stateItemShape != null)
                {
                    // The first out shape and its item also get the diagram's release version
                    // entity, so everything created by the connection belongs to the same release.
                    stateItemShape.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;

                    if (stateItemShape.Item != null)
                        stateItemShape.Item.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;
                }

                stateShape.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;

                // The setter runs before StoreWithDependencies, so the attributes it writes are
                // saved together with the item and its shape.
                attributeValueSetter?.Invoke(stateItem);

                // The layer comes from the shapes already on the diagram. If the existing layers
                // are 1, 2 and 3, the max is 3 and the new event shape gets layer 4. On an empty
                // diagram it gets layer 1.
                var layerId = GetMaxLayerId(releaseCycleDiagram);

                SetLayerId(releaseCycleDiagram, stateShape, layerId + 1);

                releaseCycleDiagram.Storage.StoreWithDependencies(stateItem, stateShape);

                ts.Commit();

                return stateItem;
            }
        }

        /// <summary>
        /// Adds items as parallel branches between two constraint items, an opening one and a
        /// closing one. Both use the AND rule type when constraintOperator is All, and the OR type
        /// otherwise. Returns false for a null diagram, an empty sequence, or an opening constraint
        /// that could not be added. In that last case the scope is left without Commit.
        /// </summary>
        public static bool AddReleaseCycleDiagramShapes(this IDiagram releaseCycleDiagram, IEnumerable<IItem> items, ConstraintOperator constraintOperator)
        {
            if (releaseCycleDiagram == null || items.IsEmpty())
                return false;

            using var ts = new TransactionScope(releaseCycleDiagram.Storage);

            var storageRootNode = default(IEntity);

            if (releaseCycleDiagram is EntityProxy proxy)
                storageRootNode = proxy.OriginEntity;

            if (storageRootNode == null)
                storageRootNode = releaseCycleDiagram;

            lock (storageRootNode)
            {
                var storables = new List<IStorable>();
                var diagramShapes = new List<IShape>();

                IShape? constraintInShape = null;
                IShape? constraintOutShape = null;
                IShape? itemShape = null;

                var constraintInItem = releaseCycleDiagram.Storage.CreateTransientItem(ItemKind.OBJ);
                constraintInItem.Type = constraintOperator == ConstraintOperator.All ? "OTX_RULE_AND_RCD" : "OTX_RULE_OR_RCD";
                constraintInItem.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);

                // The helper adds and stores the opening constraint at the leaf. The out shape it
                // gives back is the point each item below is connected to.
                if (!AddReleaseCycleDiagramShape(releaseCycleDiagram, constraintInItem, out constraintOutShape))
                    return false;

                // The max is read after the opening constraint was placed. If that constraint took
                // layer 4, then every item in this batch gets layer 5, and the closing constraint
                // later gets 6. Items that share a layer keep their order by creation date in
                // GetOrderedShapes.
                var layerId = GetMaxLayerId(releaseCycleDiagram);

                foreach (var item in items)
                {
                    if (item.ReleaseVersionEntity == null)
                        item.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;

                    // && binds tighter than ||. An item is kept if it was connected to the opening
                    // constraint, or else if AddToDiagram succeeded and gave back a shape. An item
                    // that passes neither test is skipped and nothing of it is stored.
                    if (constraintOutShape != null && constraintOutShape.Connect(item, out constraintInShape, out itemShape) || item.AddToDiagram(releaseCycleDiagram, out itemShape) && itemShape != null)
                    {
                        itemShape.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;

                        // Items, their shapes and the first out shapes of their connections are
                        // collected here and stored in one StoreWithDependencies call after the
                        // loop.
                        storables.Add(item);
                        storables.Add(itemShape);
                        diagramShapes.Add(itemShape);

                        SetLayerId(releaseCycleDiagram, itemShape, layerId + 1);
                        
                        if (constraintInShape != null)
                        {
                            constraintInShape.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;
                            storables.Add(constraintInShape);

                            if (constraintInShape.Item != null)
                                constraintInShape.Item.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;
                        }

                        itemShape = null;
                    }
                }

                var constraintOutItem = releaseCycleDiagram.Storage.CreateTransientItem(ItemKind.OBJ);
                constraintOutItem.Type = constraintOperator == ConstraintOperator.All ? "OTX_RULE_AND_RCD" : "OTX_RULE_OR_RCD";
                constraintOutItem.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.All);

                // The helper attaches the closing constraint to the diagram's leaf, which is
                // usually one of the item shapes just added. Every other item shape is then
                // connected to it as well, so all branches meet again.
                if (AddReleaseCycleDiagramShape(releaseCycleDiagram, constraintOutItem, out constraintInShape))
                {
                    foreach (var diagramShape in diagramShapes)
                    {
                        // This check skips the shape the closing constraint was already attached
                        // to, so no shape is connected to it twice.
                        if (!constraintInShape.IsConnected(diagramShape))
                            diagramShape.Connect(constraintInShape, out _);
                    }
                }
   
                releaseCycleDiagram.Storage.StoreWithDependencies(storables);

                ts.Commit();
            }

            return true;
        }

        /// <summary>
        /// A null sequence gives an empty result. Otherwise the filter runs lazily, each time the
        /// result is enumerated.
        /// </summary>
        public static IEnumerable<IDiagram> ExcludeReleaseCycleDiagrams(this IEnumerable<IDiagram> diagrams)
        {
            if (diagrams == null)
                return Enumerable.Empty<IDiagram>();

            return diagrams.Where(d => !d.IsReleaseCycleDiagram());
        }

        /// <summary>
        /// The event shapes, meaning shapes of any type in EVENT_SHAPE_TYPES, from the highest
        /// layer down to the lowest.
        /// </summary>
        public static IEnumerable<IShape> GetAllEventShapesDescending(this IDiagram releaseCycleDiagram) => releaseCycleDiagram.GetOrderedShapesDescending().Where(s => EVENT_SHAPE_TYPES.Contains(s.Type));
        /// <summary>
        /// The two guard checks run when the method is called. The walk runs only when the result
        /// is enumerated, and each enumeration starts with a fresh visited set.
        /// </summary>
        public static IEnumerable<IShape> GetAllFollowingTaskShapes(this IShape startingEventShape)
        {
            if (!startingEventShape.Diagram.IsReleaseCycleDiagram())
                return Enumerable.Empty<IShape>();

            if (!startingEventShape.IsStateEventShape())
                return Enumerable.Empty<IShape>();

            return EnumerateFollowingTaskShapes();

            IEnumerable<IShape> EnumerateFollowingTaskShapes()
            {
                var visited = new HashSet<IPrimaryKey>();

                foreach (var s in CollectFollowingTaskShapes(startingEventShape, visited))
                    yield return s;
            }

            // A depth-first walk along target connections. It yields a task shape and does not go
            // past it, and it goes through every other kind of shape. Keying visited shapes by
            // primary key means a shape reached by two paths, or through a loop, is handled once.
            IEnumerable<IShape> CollectFollowingTaskShapes(IShape shape, HashSet<IPrimaryKey> visited)
            {
                foreach (var s in shape.GetConnectedTargetShapes())
                {
                    if (visited.Contains(s.PrimaryKey))
                        continue;

                    visited.Add(s.PrimaryKey);

                    if (s.IsTaskShape())
                    {
                        yield return s;
                    }
                    else
                    {
                        foreach (var ss in CollectFollowingTaskShapes(s, visited))
                            yield return ss;
                    }
                }
            }
        }

        /// <summary>
        /// The shape's own layer id wins over its item's. SetLayerId only ever writes to the shape.
        /// </summary>
        public static int GetLayerId(this IShape shape)
        {
            var layerId = shape.GetAttributeValue<int?>("application/x-attribute.release-cycle.diagram-layer-id");

            return layerId ?? shape.Item.GetAttributeValue<int>("application/x-attribute.release-cycle.diagram-layer-id");
        }

        public static int GetMaxLayerId(this IDiagram releaseCycleDiagram)
        {
            if (releaseCycleDiagram == null)
                return 0;
            
            if (!releaseCycleDiagram.IsReleaseCycleDiagram())
                return 0;
                        
            // DefaultIfEmpty makes a diagram with no shapes give 0, so the first shape added gets
            // layer 1. A diagram that is not a release cycle diagram also gives 0.
            return releaseCycleDiagram.GetShapes().Select(s => s.GetLayerId()).DefaultIfEmpty().Max();
        }

        /// <summary>
        /// Get the shapes in the structure layout order
        /// </summary>
        public static IEnumerable<IShape> GetOrderedShapes(this IDiagram releaseCycleDiagram)
        {
            // A diagram of any other type gives an empty sequence, so every ordered shape and
            // filter method built on this one returns nothing for such diagrams.
            if (!releaseCycleDiagram.IsReleaseCycleDiagram())
                return Enumerable.Empty<IShape>();

            // Only shapes for which IsStructureBuilding is true are kept. They are sorted by layer
            // id, and shapes in the same layer by the item's ATX_CRT_ON date.
            return releaseCycleDiagram.GetShapes()
                .Where(s => s.IsStructureBuilding())
                .OrderBy(s => s.GetLayerId())
                .ThenBy(s => s.Item.GetAttributeValue<DateTime>("ATX_CRT_ON"))
                ;
        }

        /// <summary>
        /// Get the shapes in the reverse structure layout order
        /// </summary>
        public static IEnumerable<IShape> GetOrderedShapesDescending(this IDiagram releaseCycleDiagram)
        {
            // Reverse buffers the whole ordered sequence before it yields the first shape.
            return releaseCycleDiagram.GetOrderedShapes().Reverse();
        }

        public static IShape? GetPredecessorStateEventShapeFromEventShape(this IDiagram releaseCycleDiagram, IShape shape)
        {
            if (!releaseCycleDiagram.IsReleaseCycleDiagram())
                return default;

            if (!shape.IsStateEventShape())
                return default;

            var parentShape = shape;

            // Each step follows only the first source shape. IsStateEventShape returns false for
            // null, so the null check after it is what ends the walk once no source is left.
            while (true)
            {
                parentShape = parentShape.GetConnectedSourceShapes().FirstOrDefault();

                if (parentShape.IsStateEventShape())
                    return parentShape;

                if (parentShape == null)
                    break;
            }

            return null;
        }

        /// <summary>
        /// The same backward walk as GetPredecessorStateEventShapeFromEventShape, but the starting
        /// shape must be a task shape.
        /// </summary>
        public static IShape? GetPredecessorStateEventShapeFromTaskShape(this IDiagram releaseCycleDiagram, IShape shape)
        {
            if (!releaseCycleDiagram.IsReleaseCycleDiagram())
                return default;

            if (!shape.IsTaskShape())
                return null;

            var parentShape = shape;

            while (true)
            {
                parentShape = parentShape.GetConnectedSourceShapes().FirstOrDefault();

                if (parentShape.IsStateEventShape())
                    return parentShape;

                if (parentShape == null)
                    break;
            }

            return null;
        }

        /// <summary>
        /// Gives null when TryGetReleaseCycleDiagram finds nothing.
        /// </summary>
        public static IDiagram? GetReleaseCycleDiagram(this IEntity entity)
        {
            TryGetReleaseCycleDiagram(entity, out var releaseCycleDiagram);

            return releaseCycleDiagram;
        }

        public static IShape? GetReleaseCycleDiagramLeafShape(this IDiagram releaseCycleDiagram)
        {
            // The first shape in GetShapes order that has no target shapes. The add methods
            // connect new shapes after it.
            return releaseCycleDiagram.GetShapes().FirstOrDefault(s => s.GetTargetShapes().IsEmpty());
        }

        public static IEnumerable<IShape> GetStateEventShapes(this IDiagram releaseCycleDiagram) => releaseCycleDiagram.GetOrderedShapes().Where(s => s.Type == "STX_EV_STATE_CHANGED");

        /// <summary>
        /// Walks forward along the first target shape of each step until it reaches a state event
        /// shape, and returns null when no target is left.
        /// </summary>
        public static IShape? GetSuccessorStateEventShapeFromTaskShape(this IDiagram releaseCycleDiagram, IShape shape)
        {
            if (!releaseCycleDiagram.IsReleaseCycleDiagram())
                return default;

            if (!shape.IsTaskShape())
                return null;

            var stateShape = shape;

            while (true)
            {
                stateShape = stateShape.GetConnectedTargetShapes().FirstOrDefault();

                if (stateShape.IsStateEventShape())
                    return stateShape;

                if (stateShape == null)
                    break;
            }

            return null;
        }

        public static IEnumerable<IShape> GetTaskShapes(this IDiagram releaseCycleDiagram) => releaseCycleDiagram.GetOrderedShapes().Where(s => s.Type == "STX_FUNC_SYSTASK_RELEASE");
        public static IEnumerable<IShape> GetTaskShapesDescending(this IDiagram releaseCycleDiagram) => releaseCycleDiagram.GetOrderedShapesDescending().Where(s => s.Type == "STX_FUNC_SYSTASK_RELEASE");

        public static bool IsReleaseCycleDiagram(this IDiagram diagram) => IsReleaseCycleDiagramType(diagram?.Type);
        
        /// <summary>
        /// A null type is not a release cycle type. Otherwise it must be exactly equal to TYPE.
        /// </summary>
        public static bool IsReleaseCycleDiagramType(string diagramType)
        {
            if (diagramType == null)
                return false;

            return diagramType == TYPE;
        }

        /// <summary>
        /// The ?. makes a null shape simply not a state event shape. The predecessor and successor
        /// walks depend on this to stop.
        /// </summary>
        public static bool IsStateEventShape(this IShape shape) => shape?.Type == "STX_EV_STATE_CHANGED";

        public static bool IsTaskShape(this IShape shape) => shape?.Type == "STX_FUNC_SYSTASK_RELEASE";

        /// <summary>
        /// The reverse of TryGetReleaseCycleDiagram. It reads the origin key that
        /// TryGetOrCreateReleaseCycleDiagram stored on the diagram and loads the entity with that
        /// key.
        /// </summary>
        public static bool TryGetEntityFromReleaseCycleDiagram(this IDiagram releaseCycleDiagram, out IEntity? entity)
        {
            entity = null;

            if (releaseCycleDiagram == null)
                return false;

            if (!releaseCycleDiagram.IsReleaseCycleDiagram())
                return false;

            var originKey = releaseCycleDiagram.GetAttributeValue<string>("application/x-attribute.originkey", CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(originKey))
                return false;

            entity = releaseCycleDiagram.Storage.LoadByOriginKey<IEntity>(originKey);

            return entity != null;
        }

        /// <summary>
        /// Also returns true when a diagram already exists. It returns false when the entity has no
        /// storage, or when no item can be linked: for a diagram that is its linked object item,
        /// and for an item the item itself.
        /// </summary>
        public static bool TryGetOrCreateReleaseCycleDiagram(this IEntity entity, out IDiagram? releaseCycleDiagram, ReleaseCycleBehaviourBase? releaseBehaviour = null)
        {
            if (!entity.TryGetReleaseCycleDiagram(out releaseCycleDiagram))
            {
                var storage = entity?.Storage;

                if (storage == null)
                    return false;

                var storageRootNode = default(IEntity);

                if (entity is EntityProxy proxy)
                    storageRootNode = proxy.OriginEntity;

                if (storageRootNode == null)
                    storageRootNode = entity;

                lock (storageRootNode)
                {
                    // This second lookup, inside the lock, lets only one caller create the
                    // diagram. A caller that was waiting finds the diagram created by the one
                    // before it.
                    if (!entity.TryGetReleaseCycleDiagram(out releaseCycleDiagram))
                    {
                        using (var ts = new TransactionScope(storage))
                        {
                            var itemToLinkToDiagram = default(IItem);

                            if (entity is IDiagram d)
                                itemToLinkToDiagram = d.GetLinkedObjectItem();
                            else if (entity is IItem i)
                                itemToLinkToDiagram = i;

                            if (itemToLinkToDiagram == null)
                                return false;

                            releaseCycleDiagram = storage.CreateTransientDiagram();
                            releaseCycleDiagram.Type = TYPE;

                            // The stored origin key is what TryGetReleaseCycleDiagram later
                            // compares with entity.OriginKey to find this diagram among the item's
                            // linked diagrams.
                            releaseCycleDiagram.SetAttributeValue("application/x-attribute.originkey", CultureInfo.InvariantCulture, entity.OriginKey);
                            // The entity's read-only and read-only-collection contexts are copied
                            // onto the new diagram.
                            releaseCycleDiagram.SetAttributeValue("application/x-attribute.readonly-context", CultureInfo.InvariantCulture, entity.GetAttributeValue("application/x-attribute.readonly-context", CultureInfo.InvariantCulture));
                            releaseCycleDiagram.SetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, entity.GetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture));

                            releaseCycleDiagram.AddLinkedItem(itemToLinkToDiagram);

                            releaseCycleDiagram.ReleaseVersionEntity = entity;
                            
                            storage.StoreWithDependencies(releaseCycleDiagram);

                            // The workflow history entry is written inside the transaction, before
                            // Commit. The creation service hooks run after Commit.
                            releaseBehaviour?.AppendStateToWorkflowHistory(entity, null);

                            ts.Commit();

                            (entity as EntityProxy).TryRunServiceHooks("AVTX_EVENT_WORKFLOW_RELEASE_CREATED");
                        }
                    }
                }
            }
            
            return true;
        }

        public static bool TryGetReleaseCycleDiagram(this IEntity entity, out IDiagram? releaseCycleDiagram)
        {
            releaseCycleDiagram = null;
            
            if (entity == null)
                return false;

            var linkedItem = default(IItem?);

            if (entity is IDiagram d)
                linkedItem = d.GetLinkedObjectItem();
            else if (entity is IItem i)
                linkedItem = i;

            if (linkedItem == null)
                return false;

            // Finding nothing counts as no diagram when the storage's application layer context
            // has no method.
            var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            if (method == null)
                return false;

            // Among the item's linked diagrams, it takes the first of the release cycle type whose
            // origin key equals this entity's. Several entities can share one linked item, and
            // each has its own diagram.
            releaseCycleDiagram = linkedItem.GetLinkedDiagrams().FirstOrDefault(diagram => diagram.IsReleaseCycleDiagram() && diagram.GetAttributeValue<string>("application/x-attribute.originkey") == entity.OriginKey);
            
            return releaseCycleDiagram != null;
        }

        /// <summary>
        /// Throws ParameterException for any null argument. Returns null when the diagram is of
        /// another type or the shape has no item. Otherwise it applies the setter to the existing
        /// item and stores the item together with the shape.
        /// </summary>
        public static IItem? UpdateReleaseCycleDiagramEvent(this IDiagram releaseCycleDiagram, Action<IEntity> attributeValueSetter, IShape stateShape)
        {
            if (releaseCycleDiagram == null)
                throw new ParameterException(nameof(releaseCycleDiagram), nameof(UpdateReleaseCycleDiagramEvent));

            if (attributeValueSetter == null)
                throw new ParameterException(nameof(attributeValueSetter), nameof(UpdateReleaseCycleDiagramEvent));

            if (stateShape == null)
                throw new ParameterException(nameof(stateShape), nameof(UpdateReleaseCycleDiagramEvent));

            if (!releaseCycleDiagram.IsReleaseCycleDiagram())
                return null;
          
            if (stateShape.Item == null)
                return null;

            attributeValueSetter(stateShape.Item);

            releaseCycleDiagram.Storage.StoreWithDependencies(stateShape.Item, stateShape);

            return stateShape.Item;
        }

        /// <summary>
        /// Attaches an item after the leaf the same way AddReleaseCycleDiagramEvent does, gives it
        /// the next layer, and stores it in its own scope. The item keeps a release version entity
        /// it already has.
        /// </summary>
        static bool AddReleaseCycleDiagramShape(IDiagram releaseCycleDiagram, IItem item, out IShape? shape)
        {
            shape = null;

            if (releaseCycleDiagram == null || item == null)
                return false;

            using var ts = new TransactionScope(releaseCycleDiagram.Storage);

            IShape? itemShape = null;
            if (!(GetReleaseCycleDiagramLeafShape(releaseCycleDiagram) is IShape leafShape && leafShape.Connect(item, out itemShape, out shape)))
                item.AddToDiagram(releaseCycleDiagram, out shape);

            if (itemShape != null)
            {
                itemShape.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;

                if (itemShape.Item != null)
                    itemShape.Item.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;
            }

            if (item.ReleaseVersionEntity == null)
                item.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;

            shape.ReleaseVersionEntity = releaseCycleDiagram.ReleaseVersionEntity;

            var layerId = GetMaxLayerId(releaseCycleDiagram);

            SetLayerId(releaseCycleDiagram, shape, layerId + 1);

            releaseCycleDiagram.Storage.StoreWithDependencies(item, shape);

            ts.Commit();

            return true;
        }

        /// <summary>
        /// The shape types that GetAllEventShapesDescending counts as events.
        /// </summary>
        static readonly HashSet<string> EVENT_SHAPE_TYPES = new HashSet<string>
        {
            "STX_EV_STATE_CHANGED",
            "STX_EV_MODIFIED",
            "STX_EV_RELATED_STATE_CHANGED",
            "STX_EV_GENERATING_DOCS"
        };

        /// <summary>
        /// Does nothing for a null diagram, a diagram of another type, or a null shape. Otherwise
        /// it writes the layer attribute that GetLayerId reads first.
        /// </summary>
        static void SetLayerId(IDiagram releaseCycleDiagram, IShape? shape, int layerId)
        {
            if (releaseCycleDiagram == null || !releaseCycleDiagram.IsReleaseCycleDiagram())
                return;

            if (shape == null)
                return;

            shape.SetAttributeValue("application/x-attribute.release-cycle.diagram-layer-id", layerId);
        }
    }
}
