/*
 * Ensures that the item passed to Run has a shape of the configured shape type on the diagram
 * found by the configured origin key. If no diagram with that key exists, it creates the diagram
 * and an owner item that links to it. The constructor reads all keys and types once from the
 * operation settings. Run loads or creates the diagram and returns false when a matching shape is
 * already present. Otherwise it asks the method configuration to create the shape above all
 * existing shapes, and then, unless skipped, UpdateHierarchyIfNecessary adds a hierarchy relation
 * between diagram and item when the facet rules call for one.
 */
using System;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Converter operation that ensures a shape of a given type exists on a given diagram,
    /// assigned to a given item. (If that diagram doesn't exist, it gets created.)
    /// </summary>
    public class CreateShapeInDiagramOperation : CustomEntityOperationBase
    {
        /// <summary>
        /// Origin key of the target diagram; an empty value makes Run return false before touching
        /// storage.
        /// </summary>
        private readonly string _diagramKey;
        private readonly string _diagramType;
        /// <summary>
        /// Origin key and type of the diagram's owner item, used only when the diagram has to be
        /// created; an empty key then stops Run.
        /// </summary>
        private readonly string _itemKey;
        private readonly string _itemType;
        /// <summary>
        /// Optional origin key for a newly created shape; the shape type is both what Run looks for
        /// and what it creates.
        /// </summary>
        private readonly string _shapeKey;
        private readonly string _shapeType;
        /// <summary>
        /// When true, Run creates the shape but leaves out the hierarchy update.
        /// </summary>
        private readonly bool _skipUpdateHierarchy;

        public CreateShapeInDiagramOperation(OperationSetting settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Each missing setting falls back to an empty string, so later checks use
            // IsNullOrEmpty rather than null tests.
            _diagramKey = settings.TryGetValue("DiagramKey", out var diagramKeySetting) ? diagramKeySetting.Value : string.Empty;
            _itemKey = settings.TryGetValue("ItemKey", out var itemKeySetting) ? itemKeySetting.Value : string.Empty;
            _shapeKey = settings.TryGetValue("ShapeKey", out var shapeKeySetting) ? shapeKeySetting.Value : string.Empty;
            _diagramType = settings.TryGetValue("DiagramType", out var diagramTypeSetting) ? diagramTypeSetting.Value : string.Empty;
            _itemType = settings.TryGetValue("ItemType", out var itemTypeSetting) ? itemTypeSetting.Value : string.Empty;
            _shapeType = settings.TryGetValue("ShapeType", out var shapeTypeSetting) ? shapeTypeSetting.Value : string.Empty;
            // A missing setting means false, so the hierarchy update runs by default.
            _skipUpdateHierarchy = settings.TryGetValue("SkipUpdateHierarchy", out var skipUpdateHierarchy) && skipUpdateHierarchy.ValueToBool();
        }

        #region Overrides of ConverterOperationBase

        /// <summary>
        /// The entity operation implementation.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="options">The options for the conversion.</param>
        /// <returns>
        /// A value indicating whether the storage was modified.
        /// </returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // Only items are handled; any other entity returns false without changes.
            if (!(entity is IItem item))
            {
                return false;
            }

            var storage = item.Storage;

            if (string.IsNullOrEmpty(_diagramKey))
            {
                return false;
            }

            // The context from the application layer storage supplies the method configuration,
            // which gives item kinds and creates shapes, and the rules used by the hierarchy
            // check.
            var context = storage.GetFromApplicationLayerStorage(als => als.Context);
            var method = context.Method;

            var diagram = storage.LoadByOriginKey<IDiagram>(_diagramKey);
            if (diagram == null)
            {
                // A diagram is only created when there is an item key to attach it to; otherwise
                // Run returns false with nothing created.
                if (string.IsNullOrEmpty(_itemKey))
                {
                    return false;
                }

                // The new diagram is tagged with this operation's name and the configured key, so
                // a later Run finds it through LoadByOriginKey instead of creating another one.
                diagram = storage.CreateTransientDiagram();
                diagram.OriginApp = nameof(CreateShapeInDiagramOperation);
                diagram.OriginKey = _diagramKey;
                diagram.Type = _diagramType;
                storage.StoreWithDependencies(diagram);

                // An existing item with the item key is reused; otherwise one is created with its
                // item type's default kind, or the ItemKind default when the method or type is
                // unknown.
                var diagramItem = storage.LoadByOriginKey<IItem>(_itemKey);
                if (diagramItem == null)
                {
                    var itemKind = method?.GetItemType(_itemType)?.DefaultKind ?? default(ItemKind);
                    diagramItem = storage.CreateTransientItem(itemKind);
                    diagramItem.OriginApp = nameof(CreateShapeInDiagramOperation);
                    diagramItem.OriginKey = _itemKey;
                    diagramItem.Type = _itemType;
                    storage.StoreWithDependencies(diagramItem);
                }

                // Links the diagram to its owner item, whether that item was found or newly
                // created.
                diagramItem.AddLinkedDiagram(diagram);
            }

            // A shape counts as existing only if it has the configured type and shows this exact
            // item, so repeated runs do not add a second shape.
            var existingShape = diagram.GetShapes().FirstOrDefault(x => x.Type == _shapeType && item.Equals(x.Item));
            if (existingShape != null)
            {
                return false;
            }
            // The new shape is placed on top: with shapes at z-index 3 and 7 it gets 8, and on an
            // empty diagram it gets 1.
            var maxZindex = diagram.GetShapes().IsNotEmpty() ? diagram.GetShapes().Max(x => x.ZIndex) : 0;
            var newShape = method?.CreateNewShape(storage, _shapeType, diagram, maxZindex + 1, item);

            // A configured shape key overrides the origin key; when it is empty, EnsureOriginKey
            // assigns one.
            if (newShape != null && !string.IsNullOrEmpty(_shapeKey))
            {
                newShape.OriginKey = _shapeKey;
            }
            newShape.EnsureOriginKey();
            if (newShape != null && !_skipUpdateHierarchy)
            {
                UpdateHierarchyIfNecessary(item, storage, context, diagram);
            }
            // True only when a shape was created in this run.
            return newShape != null;
        }

        /// <summary>
        /// Adds a hierarchy relation with the diagram as parent and the item, or its primary mapped
        /// entity, as child. This happens only when item and diagram resolve to the same
        /// hierarchical facet type, both types are element types of that facet, and some ordered
        /// relation type maps through the configured shape type with matching parent and child
        /// types.
        /// </summary>
        private void UpdateHierarchyIfNecessary(IItem item, IStorage storage, IContext context, IDiagram diagram)
        {
            // The facet type here comes from the item and the one on the next line from the
            // diagram; the check below requires both to have the same name.
            var parentType = context.Rules.DetermineFacet(item)?.Type;
            var childType = context.Rules.DetermineFacet(diagram)?.Type;
            if (parentType != null &&
                parentType.IsHierarchical &&
                parentType.Name == childType?.Name)
            {
                var orderedHierarchicalElementRelationTypes = parentType.OrderedHierarchicalElementRelationTypes;
                // If either the item type or the diagram type is not an element type of the facet,
                // no relation is added.
                if (!parentType.ElementTypesByTypeString.TryGetValue(item.Type, out var childElementType) ||
                    !parentType.ElementTypesByTypeString.TryGetValue(diagram.Type, out var parentElementType))
                {
                    return;
                }

                var parent = diagram as IEntity;
                // Falls back to the item itself when its element type yields no primary mapped
                // entity.
                var child = childElementType.GetPrimaryMappedEntity(item)
                            ?? (IEntity)item;
                var createRelation = orderedHierarchicalElementRelationTypes.Any(x =>
                    {
                        // Only relation types whose primary mapping uses the configured shape type
                        // can qualify.
                        var isMatchingMapping = x.PrimaryMapping.EntityTypeString == _shapeType;
                        if (!isMatchingMapping)
                        {
                            return false;
                        }

                        var isMatchingParent = false;
                        var isMatchingChild = false;
                        switch (x.PrimaryMapping.Type)
                        {
                            // Shape mapping: the parent type must equal the diagram type and the
                            // child type must equal the entity type of the item element type's
                            // primary mapping.
                            case RelationMappingType.Shape:
                                isMatchingParent = x.ParentPrimaryType == diagram.Type;
                                isMatchingChild = x.ChildPrimaryType == childElementType.PrimaryMapping.EntityTypeString;
                                break;
                            // Container shape mapping: the child primary type is resolved to a
                            // release cycle element type, whose container type must equal the
                            // item's type.
                            case RelationMappingType.ContainerShape:
                                isMatchingParent = x.ParentPrimaryType == diagram.Type;
                                isMatchingChild = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(x.ChildPrimaryType).ElementContainerType == item.Type;
                                break;
                            // Any other mapping type never qualifies.
                            default:
                                return false;
                        }
                        return isMatchingParent && isMatchingChild && isMatchingMapping;
                    });
                if (createRelation)
                {
                    // Runs at most once, because Any stops at the first qualifying relation type.
                    storage.UpdateHierarchy(parent, child, parentType.Name);
                }
            }
        }

        #endregion Overrides of ConverterOperationBase
    }
}
