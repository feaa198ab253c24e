/*
 * Rewrites the creation-id attribute of shapes, and of their items, so that copies point at the
 * shape they trace back to. Run loads all shapes, groups them by creation id, and requires a group
 * of shapes without one. For each other group it picks a root shape, processes copies whose source
 * lies in another element container, and processes the root last. Processing a diagram container
 * marks shapes in the root's diagram, walks copy-source chains of group shapes in that container
 * back to those marked shapes, and finally clears the marked shapes' own ids. _context supplies
 * the storage for copy-source lookups, and _releaseBehaviour supplies the containers and versions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UpdateCreationIdForDiagramElements : CustomStorageOperationBase
    {
        /// <summary>
        /// Group key for shapes without a creation id; Run stops when this group is absent, because
        /// roots are looked up in it first.
        /// </summary>
        private const string NoCreationIdGroupKey = "no-creation-id";
        private const string AttributeCreationId = "application/x-attribute.creation-id";
        private const string AttributeCopySource = "application/x-attribute.copy-source";

        private readonly IContext _context;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        public UpdateCreationIdForDiagramElements(IContext context, OperationSetting setting)
        {
            _context = context;
            _releaseBehaviour = _context?.Behaviours.ReleaseBehaviour;
        }

        /// <summary>
        /// Returns false without a release behaviour, with no shapes, or with no shape lacking a
        /// creation id; otherwise it returns true even if no group changed.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (_releaseBehaviour == null)
            {
                return false;
            }
            var allShapes = GetAllShapes(storage);
            var groupedShapes = GroupByCreationId(allShapes, options);
            if (groupedShapes.Count == 0)
            {
                return false;
            }
            if (!groupedShapes.TryGetValue(NoCreationIdGroupKey, out var shapesWithoutCreationId))
            {
                return false;
            }
            // Every real creation-id group is processed; the no-creation-id group only serves as
            // the pool of root candidates.
            foreach (var shapeGroup in groupedShapes.Where(shapeGroup => shapesWithoutCreationId != null && !(shapeGroup.Key == NoCreationIdGroupKey)))
            {
                // Groups without a root, or whose root diagram has no element container, are
                // skipped.
                var rootShape = FindRootShape(shapesWithoutCreationId, shapeGroup);
                if (rootShape == null)
                {
                    continue;
                }

                var rootDiagram = rootShape.Diagram;
                var diagramContainerItem = _releaseBehaviour.GetElementContainer(rootDiagram);
                if (diagramContainerItem == null)
                {
                    continue;
                }
                // Copies whose source lies in another element container are each processed as the
                // anchor of their own container before the root is processed.
                var intraProcessCopies = FindAndUpdateDirectCopiesOfRootShapeInDifferentDiagramContainers(shapeGroup.Value);
                foreach (var intraProcessCopy in intraProcessCopies)
                {
                    UpdateCreationIdForShapesInDiagramContainer(shapeGroup.Value, intraProcessCopy);
                }
                UpdateCreationIdForShapesInDiagramContainer(shapeGroup.Value, rootShape);
            }
            return true;
        }

        /// <summary>
        /// Collects the group shapes whose direct copy source sits in a different element
        /// container, comparing containers by origin key. Shapes without a container or without a
        /// source are left out, and nothing is written here.
        /// </summary>
        private List<IShape> FindAndUpdateDirectCopiesOfRootShapeInDifferentDiagramContainers(List<IShape> shapeGroup)
        {
            var intraProcessCopies = new List<IShape>();
            if (shapeGroup == null)
            {
                return intraProcessCopies;
            }

            foreach (var shape in shapeGroup)
            {
                var processContainer = _releaseBehaviour.GetElementContainer(shape.Diagram);
                if (processContainer == null)
                {
                    continue;
                }
                var directCopy = GetCopySourceShape(shape);
                if (directCopy == null)
                {
                    continue;
                }
                var copyProcessContainer = _releaseBehaviour.GetElementContainer(directCopy.Diagram);
                if (copyProcessContainer != null && copyProcessContainer.OriginKey != processContainer.OriginKey)
                {
                    intraProcessCopies.Add(shape);
                }
            }
            return intraProcessCopies;
        }

        /// <summary>
        /// The preferred root is the shape without a creation id whose origin key equals the group
        /// key. Otherwise the root is the first group member that has no copy source; that member
        /// is removed from the group so that later steps do not walk it as a copy.
        /// </summary>
        private IShape FindRootShape(List<IShape> groupWithoutCreationId, KeyValuePair<string, List<IShape>> shapeGroup)
        {
            if (groupWithoutCreationId == null || shapeGroup.Key == NoCreationIdGroupKey)
            {
                return null;
            }
            if (groupWithoutCreationId.TryGetFirst(x => x.OriginKey == shapeGroup.Key, out var rootShape))
            {
                return rootShape;
            }
            foreach (var shape in shapeGroup.Value)
            {
                var directCopy = GetCopySourceShape(shape);
                if (directCopy == null)
                {
                    rootShape = shape;
                    break;
                }
            }
            if (rootShape == null)
            {
                return null;
            }
            shapeGroup.Value.Remove(rootShape);
            return rootShape;
        }

        /// <summary>
        /// Loads all shapes with LastVersionStrategy.DetectFromRole and drops null results.
        /// </summary>
        private IEnumerable<IShape> GetAllShapes(IStorage storage)
        {
            return storage.FindEntities(new[] { typeof(IShape) }, null, null, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.None)
                .OfType<IShape>()
                .ExcludeNullValues();
        }

        /// <summary>
        /// Returns null when the context has no storage; otherwise returns what LoadByOriginKey
        /// yields for the key in the copy-source attribute.
        /// </summary>
        private IShape GetCopySourceShape(IShape shape)
        {
            var storage = _context?.Storage;
            if (storage == null)
            {
                return null;
            }
            return StorageUtility.LoadByOriginKey<IShape>(storage, RelatedEntitiesContext.GetOriginKey(shape, AttributeCopySource, null));
        }

        /// <summary>
        /// Shapes without an item are logged as inconsistent and left out of every group; shapes
        /// without a creation id go into the no-creation-id group.
        /// </summary>
        private Dictionary<string, List<IShape>> GroupByCreationId(IEnumerable<IShape> allShapes, ConverterOptions options)
        {
            var groupedShapes = new Dictionary<string, List<IShape>>();
            foreach (var shape in allShapes)
            {
                if (shape.Item == null)
                {
                    options?.EventLog?.LogWarning(0, "Data inconsistency found. Shape with OriginKey {0} does not have item.", shape.OriginKey);
                    continue;
                }
                var creationId = StorageUtility.GetAttributeValue<string>(shape, AttributeCreationId);
                if (creationId == null)
                {
                    creationId = NoCreationIdGroupKey;
                }
                if (groupedShapes.TryGetValue(creationId, out var shapeList))
                {
                    shapeList.Add(shape);
                }
                else
                {
                    groupedShapes.Add(creationId, new List<IShape> { shape });
                }
            }
            return groupedShapes;
        }

        /// <summary>
        /// Walks a shape's copy-source chain within one container. shapesToUpdate holds the shapes
        /// seen since the last anchor and is written once an anchor is found. A missing source ends
        /// the walk and leaves the pending shapes unchanged.
        /// </summary>
        private void UpdateCreationIdForCopiedElementInDiagramContainer(IShape shape, Dictionary<string, IShape> diagramDirectCopiedShapes, List<IShape> shapesToUpdate)
        {
            var directSourceCopyShape = GetCopySourceShape(shape);
            if (directSourceCopyShape == null)
            {
                return;
            }
            // Reaching a marked shape makes it the anchor: the pending shapes and this shape get
            // its origin key, and their items get its item's origin key.
            if (diagramDirectCopiedShapes.ContainsKey(directSourceCopyShape.OriginKey))
            {
                shapesToUpdate.Add(shape);
                foreach (var elementToUpdate in shapesToUpdate)
                {
                    // Interface shapes keep their item's creation id; only the shape's own
                    // attribute is set for them.
                    if (!ShapeUtility.IsInterfaceShape(elementToUpdate))
                    {
                        StorageUtility.SetAttributeValue(elementToUpdate.Item, AttributeCreationId, directSourceCopyShape.Item.OriginKey);
                    }
                    StorageUtility.SetAttributeValue(elementToUpdate, AttributeCreationId, directSourceCopyShape.OriginKey);
                }
            }
            else
            {
                // A source in the same version makes the current shape the anchor: its id is
                // cleared and the pending shapes point at it. Example: in the chain C→B→A with A
                // marked and all in one version, C's id is cleared, then B gets A's origin key.
                var currentVersion = _releaseBehaviour.GetVersion(shape.Diagram);
                var sourceVersion = _releaseBehaviour.GetVersion(directSourceCopyShape.Diagram);
                if (currentVersion == sourceVersion)
                {
                    if (!ShapeUtility.IsInterfaceShape(shape))
                    {
                        StorageUtility.SetAttributeValue(shape.Item, AttributeCreationId, (Func<CultureInfo, object>)null);
                    }
                    StorageUtility.SetAttributeValue(shape, AttributeCreationId, (Func<CultureInfo, object>)null);
                    foreach (var shapeToUpdate in shapesToUpdate)
                    {
                        if (!ShapeUtility.IsInterfaceShape(shapeToUpdate))
                        {
                            StorageUtility.SetAttributeValue(shapeToUpdate.Item, AttributeCreationId, shape.Item.OriginKey);
                        }
                        StorageUtility.SetAttributeValue(shapeToUpdate, AttributeCreationId, shape.OriginKey);
                    }
                    shapesToUpdate.Clear();
                }
                else
                {
                    // With a source in another version, the shape waits in the pending list for
                    // the next anchor; in C→B→A, C and B would both get A's origin key.
                    shapesToUpdate.Add(shape);
                }
                // Continues with the source shape and the same pending list.
                UpdateCreationIdForCopiedElementInDiagramContainer(directSourceCopyShape, diagramDirectCopiedShapes, shapesToUpdate);
            }
        }

        /// <summary>
        /// Processes one container anchored on rootCopyShape and does nothing when the shape, its
        /// diagram or the group is null.
        /// </summary>
        private void UpdateCreationIdForShapesInDiagramContainer(List<IShape> shapeGroup, IShape rootCopyShape)
        {
            if (rootCopyShape == null)
            {
                return;
            }
            var rootCopyDiagram = rootCopyShape.Diagram;
            if (rootCopyDiagram == null || shapeGroup == null)
            {
                return;
            }
            // Marked shapes of the anchor's diagram, keyed by origin key; they end copy-source
            // walks and have their creation id cleared at the end.
            var rootCopyDiagramDirectCopiedShapes = new Dictionary<string, IShape>();
            var rootCopyShapeCreationId = StorageUtility.GetAttributeValue<string>(rootCopyShape, AttributeCreationId);
            foreach (var shape in rootCopyDiagram.GetShapes())
            {
                // A shape is marked when its creation id equals the anchor's or equals the
                // anchor's origin key, so the anchor itself is always marked. If the anchor has no
                // creation id, every shape in the diagram without one is marked.
                var isCreationIdShape = StorageUtility.GetAttributeValue<string>(shape, AttributeCreationId) == rootCopyShapeCreationId;
                var isRootCopyShape = StorageUtility.GetAttributeValue<string>(shape, AttributeCreationId) == rootCopyShape.OriginKey;
                if (isCreationIdShape || isRootCopyShape)
                {
                    rootCopyDiagramDirectCopiedShapes.Add(shape.OriginKey, shape);
                }
            }
            var rootCopyDiagramOriginKey = _releaseBehaviour.GetElementContainer(rootCopyDiagram).OriginKey;
            // Only group shapes whose diagram belongs to the same element container as the
            // anchor's diagram are walked, comparing containers by origin key.
            var rootCopyDiagramContainerShapes = shapeGroup.Where(x => _releaseBehaviour.GetElementContainer(x.Diagram)?.OriginKey == rootCopyDiagramOriginKey);
            foreach (var shape in rootCopyDiagramContainerShapes)
            {
                if (!rootCopyDiagramDirectCopiedShapes.ContainsKey(shape.OriginKey))
                {
                    // Each walk starts with its own empty pending list.
                    List<IShape> shapesToUpdate = new List<IShape>();
                    UpdateCreationIdForCopiedElementInDiagramContainer(shape, rootCopyDiagramDirectCopiedShapes, shapesToUpdate);
                }
            }
            // Marked shapes end without a creation id, both on the shape and, unless it is an
            // interface shape, on its item.
            foreach (var rootCopyDiagramDirectCopiedShapeKeyPair in rootCopyDiagramDirectCopiedShapes)
            {
                var rootCopyDiagramDirectCopiedShape = rootCopyDiagramDirectCopiedShapeKeyPair.Value;
                if (!ShapeUtility.IsInterfaceShape(rootCopyDiagramDirectCopiedShape))
                {
                    StorageUtility.SetAttributeValue(rootCopyDiagramDirectCopiedShape.Item, AttributeCreationId, (object)null);
                }
                StorageUtility.SetAttributeValue(rootCopyDiagramDirectCopiedShape, AttributeCreationId, (object)null);
            }
        }
    }
}
