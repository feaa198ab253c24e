/*
 * Retypes an item's own shape in its association diagram to the structure-building shape type that
 * the item's type maps to in the MT_FUNC_ALLOC_DGM diagram mapping. The entity run returns false
 * when the item, its type or its diagram does not qualify. The storage run loads items of the
 * configured types and hands them to the inherited Run.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using static Evvitor.AssociationDiagramExtensions;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class RemapStructureBuildingShapesInAssociationDiagrams : CustomOperationBase
    {
        private readonly HashSet<string> _itemTypes;
        private readonly IMethod _method;

        public RemapStructureBuildingShapesInAssociationDiagrams(IContext context, OperationSetting settings)
        {
            _method = context.Method;
            // Without the ItemTypes setting the set stays null.
            _itemTypes = settings.TryGetValue("ItemTypes", out var keyValueSetting)
	            ? keyValueSetting.SplitValueToHashSet()
	            : default;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (!(entity is IItem item))
                return false;

            if (_itemTypes.IsNotEmpty() && !_itemTypes.Contains(item.Type))
                return false;

            if (!entity.TryGetAssociationDiagram(out var associationDiagram))
                return false;

            var itemType = _method.ItemTypes[item.Type];
            var fad = itemType.DiagramMappings["MT_FUNC_ALLOC_DGM"];
            // The first shape type flagged as structure building is used; when none exists a
            // warning is logged and the item is left unchanged.
            var structureBuildingShape = fad.Shapes.Values.FirstOrDefault(shape => shape.IsStructureBuilding);
            if (structureBuildingShape == null)
            {
	            options.EventLog.LogWarning(0, "Missing structure building shape type for item type {Type} in diagram type MT_FUNC_ALLOC_DGM.", entity.Type);
				return false;
			}

			// Single requires exactly one shape in the diagram that stands for the item itself,
			// matched by origin key; none or several make it throw.
			var shapeInAssociationDiagram = associationDiagram.GetShapes().Single(shape => shape.Item.OriginKey == item.OriginKey);
			shapeInAssociationDiagram.Type = structureBuildingShape.Key;

			return true;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// With no configured item types the storage run does nothing and reports no change.
			if (_itemTypes.IsEmpty())
				return false;

			var items = storage.FindEntities(_itemTypes, filter: null, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement);
			return base.Run(items, options);
		}
	}
}
