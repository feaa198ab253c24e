/*
 * Decides whether a storage collection may be deleted and then deletes it. CanExecute refuses
 * viewers, selections without an item, callers outside the system administration application,
 * collections that are not created yet, and collections whose storage still holds a created
 * organisation entity. Execute removes the collection from the selection service, deletes its
 * metadata, and clears the owning organisation's reference to it. Both methods read the same
 * StorageCollectionMetaData for the selected item, so CanExecute is expected to run first as the
 * gate.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// Deletes the specified storage collection.
    /// </summary>
    public class DeleteStorageCollectionAction : IViewContentAction
    {
        /// <summary>
        /// Determines whether this action can be executed.
        /// </summary>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Viewers can never delete, whatever the rest of the selection looks like.
            if (selection != null && selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            var application = WebApplication.Current;
            // The selected row must resolve to an IItem through the view's data source, and that
            // item is the collection being deleted.
            var current = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity as IItem;

            if (current == null)
            {
                return false;
            }

            var storageCollectionInfo = StorageCollectionMetaData.Get(selection.Token.Context, current);

            // Only allow system administrators to delete storage collections which are created.
            if (!(application == WebApplication.SysAdminApplication && storageCollectionInfo?.IsCreated == true))
            {
                // Both conditions must hold. For example, a created collection seen from any other
                // web application is refused, and so is an uncreated collection seen from the
                // system administration application.
                return false;
            }

            // Disallow deletion of storage collections where the containing organisation is not yet deleted.
            if (ServiceLocator.Current.GetService<IStorageSelectionService>().TryGetStorageCollection(storageCollectionInfo, out var storage))
            {
                // Only entities of type OTX_STORAGE inside the collection are checked. A single
                // one with ATX_STORAGE_CREATED set blocks the delete. If the collection's storage
                // cannot be resolved, this check is skipped.
                var organisations = storage.FindEntities<IItem>(typeStringFilter: new[]
                {
                    "OTX_STORAGE"
                });

                if (organisations.Any(i => i.GetAttributeValue<bool>("ATX_STORAGE_CREATED")))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Executes the this view content action on the specified facet view selection.
        /// </summary>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var current = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;
            var context = selection.Token.Context;

            // A primary entity that is not an item, or a context that is missing or invalid, ends
            // with an error result without a message.
            if (current is not IItem storageCollection || context?.IsValid != true)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
            }

            var storageCollectionInfo = StorageCollectionMetaData.Get(context, storageCollection);

            // Both keys are read before the collection is removed and deleted, and are used
            // afterwards to clear the organisation's attribute.
            var storageCollectionPoolKey = storageCollectionInfo.PoolKey;
            var storageCollectionKey = storageCollectionInfo.Key;

            var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();

            // Delete runs only after the selection service has removed the collection, because &&
            // short-circuits.
            if (storageSelectionService.TryRemoveStorageCollection(storageCollectionInfo)
                && storageCollectionInfo.Delete())
            {
                // Collections without a pool key have no owning organisation to update.
                if (storageCollectionPoolKey != null)
                {
                    // Remove reference of organisation to storage collection.
                    var organisation = selection.Token.Context.Storage.LoadByOriginKey<IEntity>(storageCollectionPoolKey);
                    // The attribute name is built per collection key. Setting it to null removes
                    // this collection's link from the organisation.
                    organisation.SetAttributeValue("application/x-attribute.used-by-storage-" + storageCollectionKey, (object)null);
                }

                // everything went fine, close dialog on web
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, null, selection.YieldThis(), null), OperationResultType.Success, Resources.The_storage_collection_was_deleted);
            }

            // Reached when either the removal or the metadata delete reports failure.
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.The_storage_collection_cannot_be_deleted);
        }
    }
}
