/*
 * Replaces every item whose type name starts with "OTX_SYSTASK_" and whose kind differs from its
 * item type's default kind with a new item of the default kind. Run takes the method from the
 * application layer, unwraps the storage to its innermost backing storage, finds the candidate
 * items there and calls RecreateItemIfNeeded for each. That method moves links, shapes and
 * attributes to the new item, deletes the old one and gives the new item the old origin key.
 */
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Converter custom entity operation to fix the item kind of SysTaskItems.
    /// </summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.CustomStorageOperationBase" />
    public class FixItemKindForSysTaskItems : CustomStorageOperationBase
    {
        /// <summary>
        /// Runs the operation on the provided storage.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <param name="options">The converter options.</param>
        /// <returns>True if the storage was modified by the operation, false otherwise.</returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // The method is read before unwrapping, because it comes from the application layer
            // context.
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            // Strips any depth of nested application layer wrappers so the search runs on the
            // innermost backing storage.
            while (storage is ApplicationLayerStorage)
            {
                storage = ((ApplicationLayerStorage)storage).BackingStorage;
            }

            if (storage == null)
            {
                return false;
            }

            if (method == null)
            {
                return false;
            }

            // Candidate types are the method's item type names with the prefix, compared
            // ordinally.
            var items = storage.FindEntities<IItem>(
                null,
                method.ItemTypes.Keys.Where(x => x.StartsWith("OTX_SYSTASK_", System.StringComparison.Ordinal)).ToList(),
                null,
                null,
                null,
                null,
                PermissionType.None);
            var modified = false;
            foreach (var item in items)
            {
                // modified stays true once any item has been recreated.
                if (RecreateItemIfNeeded(item, method))
                {
                    modified = true;
                }
            }

            return modified;
        }

        private bool RecreateItemIfNeeded(IItem item, IMethod method)
        {
            if (item == null || method == null)
            {
                return false;
            }

            var storage = item.Storage;
            var itemType = method.GetItemType(item);
            // Items of unknown type, or already of the default kind, are left untouched.
            if (itemType == null || itemType.DefaultKind == item.Kind)
            {
                return false;
            }

            var newItem = storage.CreateTransientItem(itemType.DefaultKind);
            newItem.Type = item.Type;
            newItem.OriginApp = item.OriginApp;
            newItem.Parent = item.Parent;
            // Each linked item drops its link to the old item and gains the same link to the new
            // item, in both directions.
            foreach (var sourceItem in item.GetSourceItems())
            {
                sourceItem.RemoveTargetItem(item);
                sourceItem.AddTargetItem(newItem);
            }
            foreach (var targetItem in item.GetTargetItems())
            {
                targetItem.RemoveSourceItem(item);
                targetItem.AddSourceItem(newItem);
            }
            // The shapes are copied to a list first, so the loop does not enumerate a collection
            // that reassigning Item may change.
            foreach (var shape in item.GetShapes().ToList())
            {
                shape.Item = newItem;
            }
            // The origin key is saved here and assigned only after the old item is deleted, so the
            // new item takes over the old key.
            var originKey = item.OriginKey;
            // Copies the old item's attributes onto the new item within the same storage.
            storage.CopyAttributes(storage, item, newItem, null, null);
            storage.Delete(item.PrimaryKey);
            newItem.OriginKey = originKey;
            // Stores the new item with its dependencies once links, shapes and attributes are in
            // place.
            storage.StoreWithDependencies(newItem);
            return true;
        }
    }
}
