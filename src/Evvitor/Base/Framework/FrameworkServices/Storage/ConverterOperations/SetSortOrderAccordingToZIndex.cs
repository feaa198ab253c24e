/*
 * Copies the z-index of each structure-building shape in a diagram into the ATX_SORT_ORDER
 * attribute. The value goes onto the shape's item when that item is an element container, and onto
 * the shape's child diagram otherwise. A value is written only when the item type or diagram type
 * defines that attribute. Non-diagrams return false, while every diagram returns true, even if
 * nothing was written.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetSortOrderAccordingToZIndex : CustomEntityOperationBase
    {
        private readonly IContext _context;
        private readonly Base.Framework.Services.ReleaseCycleBehaviourBase _releaseBehaviour;

        public SetSortOrderAccordingToZIndex(IContext context, OperationSetting setting)
        {
            _context = context;
            _releaseBehaviour = _context?.Behaviours.ReleaseBehaviour;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!(context is IDiagram diagram))
            {
                return false;
            }

            var structureBuildingShapes = diagram.GetShapes()
                .Where(s => s.IsStructureBuilding());

            foreach (var shape in structureBuildingShapes)
            {
                if (_releaseBehaviour.IsElementContainer(shape.Item))
                {
                    if (MethodHelper.TryFindItemType(_context.Method, shape.Item.Type, out var itemType))
                    {
                        if (itemType.AttributeTypes.ContainsKey("ATX_SORT_ORDER"))
                        {
                            // The z-index is stored with the invariant culture, so a shape at
                            // z-index 3 gives a sort order of 3 regardless of the user's locale.
                            StorageUtility.SetAttributeValue(shape.Item, "ATX_SORT_ORDER", CultureInfo.InvariantCulture, shape.ZIndex);
                        }
                    }
                }
                else
                {
                    // Shapes whose item is not a container pass their order on to the diagram
                    // below them; a shape without a child diagram, or whose diagram type is not
                    // found, is skipped.
                    var childDiagram = shape.GetChildDiagram();

                    if (childDiagram != null && MethodHelper.TryFindDiagramType(_context.Method, childDiagram.Type, out var diagramType))
                    {
                        if (diagramType.AttributeTypes.ContainsKey("ATX_SORT_ORDER"))
                        {
                            StorageUtility.SetAttributeValue(childDiagram, "ATX_SORT_ORDER", CultureInfo.InvariantCulture, shape.ZIndex);
                        }
                    }
                }
            }
            return true;
        }
    }
}
