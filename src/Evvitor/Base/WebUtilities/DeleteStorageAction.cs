/*
 * Deletes a created storage from a storage collection. CanExecute rejects a null selection,
 * viewers and selections with no proxy, and it requires the application storage context to be a
 * collection context whose metadata marks the item as created. Execute repeats the check, unlinks
 * external systems, then has the storage selection service remove the storage and deletes its
 * metadata. Only when both succeed does it unload the storage from the web application and clear
 * the pool entry's used-by attribute written at creation. No transaction scope wraps these steps.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Resources;
using System.Collections.Generic;

namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// An implementation to delete a storage.
    /// </summary>
    public class DeleteStorageAction : IViewContentAction
    {
        private static void UnlinkExternalSystems(StorageMetaData info)
        {
            // When the metadata has no context, the null-conditional passes null to UnlinkAll
            // instead of throwing here.
            ExternalSystemUtility.UnlinkAll(info.Context?.GetStorageContext(info.Item));
        }

        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return false;
            }

            if (selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            // CanExecute checks against the application's storage context, while Execute works
            // with the token's context.
            var context = WebApplication.Current.StorageContext;

            var proxy = selection.FacetView.DataSource.GetProxy(selection);

            if (proxy == (ProxyBase)null)
            {
                return false;
            }

            var info = StorageMetaData.Get(context, proxy.PrimaryEntity as IItem);

            // Both conditions must hold: a collection context, and metadata that reports the
            // storage as created.
            return context is IStorageCollectionContext && info?.IsCreated == true;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(
            FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            if (!CanExecute(selection).Data)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    null,
                    OperationResultType.Error,
                    StorageCannotBeDeleted);
            }

            var item = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;
            var context = selection.Token.Context as IStorageCollectionContext;

            // The token's context must also be a valid collection context; this error carries no
            // message.
            if (!(item is IItem info) || context == null || !context.IsValid)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    null,
                    OperationResultType.Error,
                    null);
            }

            var collectionInfo = context.StorageCollectionMetaData;
            var storageInfo = StorageMetaData.Get(context, info);

            // Unlinking runs before removal, and it stays done even if the removal that follows
            // fails.
            UnlinkExternalSystems(storageInfo);

            // The Ids and keys are copied into locals before removal and Delete, and they are what
            // the later unload and pool update use.
            var collectionId = collectionInfo.Id;
            var id = storageInfo.Id;
            var key = storageInfo.Key;
            var poolKey = storageInfo.PoolKey;

            var locator = ServiceLocator.Current.GetService<IStorageSelectionService>();

            // The && short-circuits, so Delete runs only after the selection service has removed
            // the storage.
            if (locator.TryRemoveStorage(collectionInfo, storageInfo) &&
                storageInfo.Delete())
            {
                WebApplication.Unload(collectionId, id);

                if (poolKey != null)
                {
                    var poolEntry = collectionInfo.Context.Storage.LoadByOriginKey<IEntity>(poolKey);
                    // Setting null clears the used-by mark that CreateStorageAction wrote under
                    // the same attribute name.
                    poolEntry.SetAttributeValue($"application/x-attribute.used-by-storage-{key}", null);
                }

                // The selection is passed in the third argument, where the create actions pass a
                // new selection in the second.
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(
                        null,
                        null,
                        selection.YieldThis(),
                        null,
                        false,
                        null,
                        false,
                        false,
                        null),
                    OperationResultType.Success,
                    StorageWasDeleted);
            }

            // Reached when either removal or Delete fails; external systems have already been
            // unlinked by this point.
            return new OperationDataResult<ViewContentActionResult>(
                null,
                OperationResultType.Error,
                StorageCannotBeDeleted);
        }
    }
}
