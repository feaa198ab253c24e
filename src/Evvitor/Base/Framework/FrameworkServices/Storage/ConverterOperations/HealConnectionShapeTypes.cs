/*
 * Resets the type of connection shapes whose shape type is not mapped for their item's type. A
 * shape of a CXN item whose type appears in none of the item type's ordered diagram mappings gets
 * the first shape key of the mapping for its diagram's type. The storage overload applies the
 * entity overload to every CXN item and reports whether any shape changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class HealConnectionShapeTypes : CustomOperationBase
    {
        /// <summary>
        /// Shared search arguments: items of kind CXN only.
        /// </summary>
        private static ItemKind[] ITEMKINDARRAY = { ItemKind.CXN };
        private static Type[] ITEMTYPEARRAY = { typeof(IItem) };

        public override bool Run(IStorage context, ConverterOptions options)
        {
            IEnumerable<IItem> operations = StorageFindEntitiesUtility.FindEntities(context, ITEMTYPEARRAY, ITEMKINDARRAY, null, null, null).OfType<IItem>();
            if (operations.IsEmpty())
            {
                return false;
            }

            bool result = false;
            foreach (IItem item in operations)
            {
                // Run is evaluated before ||, so every item is processed even after result has
                // become true.
                result = Run(item, options) || result;
            }

            return result;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Only CXN items with a non-empty type can be matched against a method item type.
            if (!(context is IItem cxnItem) || (cxnItem.Kind != ItemKind.CXN) || string.IsNullOrEmpty(cxnItem.Type))
            {
                return false;
            }

            bool result = false;
            IMethod method = StorageUtility.GetFromApplicationLayerStorage(context.Storage, als => als.Context.Method);
            foreach (IShape shape in cxnItem.GetShapes())
            {
                // The shape is changed only when all of these hold. The item type exists in the
                // method. No ordered diagram mapping lists the shape's current type. The diagram's
                // type has a mapping with at least one shape. Otherwise the shape is left as it
                // is.
                if (method.ItemTypes.TryGetValue((cxnItem.Type ?? string.Empty), out IItemType itemType) && (itemType.OrderedDiagramMappings.FirstOrDefault(x => x.Shapes.ContainsKey(shape.Type)) == null) && (itemType.DiagramMappings.TryGetValue(shape.Diagram.Type, out DiagramMapping dm)) && (dm != null) && (dm.Shapes.IsNotEmpty()))
                {
                    // First() takes the first key of the mapping's shape collection, so the chosen
                    // type depends on that collection's order.
                    shape.Type = dm.Shapes.First().Key;
                    result = true;
                }
            }

            return result;
        }
    }
}
