/*
 * Creates a new storage from the item selected in a facet view. CanExecute turns away viewers and
 * asks StorageMetaData whether the selected item can be created. Execute repeats that check and
 * opens a transaction scope on the item's storage. Inside it, the code fills in missing names,
 * asks the storage selection service to create the storage, applies synced feature activations in
 * the new storage, marks any pool entry as used, stores the base URL and commits. External systems
 * are linked only after the commit, and the result opens the item's default view in the new
 * storage's context.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// An implementation to create a storage.
    /// </summary>
    public class CreateStorageAction : IViewContentAction
    {
        /// <summary>
        /// Resolves the storage context for the metadata's item and links all external systems to
        /// it, doing nothing when no context is found; Execute calls this only after the
        /// transaction has committed.
        /// </summary>
        private static void LinkExternalSystems(StorageMetaData info)
        {
            var context = info.Context.GetStorageContext(info.Item);
            if (context == null)
            {
                return;
            }

            ExternalSystemUtility.LinkAll(context);
        }

        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Viewers can never create a storage; every other role goes on to the metadata check.
            if (selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            var item = proxy?.PrimaryEntity;
            var info = StorageMetaData.Get(selection.Token.Context, item as IItem);
            // Null metadata counts as not creatable, so the action is simply unavailable rather
            // than failing.
            return info?.CanCreated ?? false;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(
            FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            // Execute repeats the check so a caller that skips CanExecute still gets the error
            // result and nothing is created.
            if (!CanExecute(selection).Data)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    null,
                    OperationResultType.Error,
                    StorageCouldNotBeCreated);
            }

            var item = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;

            // Every write below (names, pool entry, base URL) happens in this scope, and every
            // early return leaves it without calling Commit.
            using (var scope = new TransactionScope(item.Storage))
            {
                // Creation needs a collection context, because its StorageCollectionMetaData is
                // what the selection service creates the storage in.
                var context = selection.Token.Context as IStorageCollectionContext;
                if (context == null)
                {
                    return new OperationDataResult<ViewContentActionResult>(
                        null,
                        OperationResultType.Error,
                        StorageCouldNotBeCreated);
                }

                var itemProxy = ProxyBase.Get(context, item, null);
                var facet = context.Rules.DetermineFacet(item);

                // When the item has an invariant-culture ID, each data culture that has no name
                // gets the ID as its name. For example, with cultures en and de where only en has
                // a name, de's name is set to the ID and en stays unchanged.
                var id = item.GetAttributeValue("AT_ID", CultureInfo.InvariantCulture);
                if (id != null)
                {
                    foreach (var culture in context.DataCultures)
                    {
                        if (item.GetAttribute("AT_NAME", culture) == null)
                        {
                            item.SetAttributeValue("AT_NAME", culture, id);
                        }
                    }
                }

                var collectionInfo = context.StorageCollectionMetaData;
                // Metadata is read again after the name defaults are applied, and the same
                // creatable check guards the actual creation.
                var data = StorageMetaData.Get(context, item as IItem);
                if (data?.CanCreated != true)
                {
                    return new OperationDataResult<ViewContentActionResult>(
                        null,
                        OperationResultType.Error,
                        StorageCouldNotBeCreated);
                }

                var locator = ServiceLocator.Current.GetService<IStorageSelectionService>();

                // A false result skips everything below and falls through to the error return at
                // the end of the scope.
                if (locator.TryCreateStorage(collectionInfo, data, out var storage))
                {
                    // The new storage's context is looked up by the metadata's Id; feature sync
                    // and the result token both work in it.
                    var newContext = data.Context.GetStorageContext(data.Id);

                    // Features are read from the selection's context, and each one is matched by
                    // its origin key to an item in the new storage.
                    var features = FeatureFlagUtility.GetFeatures(selection.Token.Context);

                    foreach (var feature in features)
                    {
                        // A feature is skipped when the new storage has no item with its origin
                        // key, or when its sync-on-storage-creation flag is false.
                        if (!((IStorage)newContext.Storage).TryLoadByOriginKey(feature.OriginKey, out ItemProxy knownFeature) ||
                            !feature.GetAttributeValue<bool>("application/x-attribute.feature-flag-sync-on-storage-creation"))
                        {
                            continue;
                        }

                        var featureActivationFromParent = knownFeature.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture);
                        var featureActivationFromSelection = feature.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION", CultureInfo.InvariantCulture);
                        // The values are compared case-insensitively, so equal values, including
                        // both being null, need no change.
                        var parentIsDifferent = !StringComparer.OrdinalIgnoreCase.Equals(featureActivationFromParent, featureActivationFromSelection);

                        if (!parentIsDifferent)
                        {
                            continue;
                        }

                        // Only these two exact values act, and they are compared case-sensitively;
                        // any other differing value leaves the feature in the new storage as it
                        // is.
                        if (featureActivationFromSelection == "AVTX_FEATURE_ACTIVATION_ACTIVATED")
                        {
                            newContext.ActivateFeature(knownFeature);
                        }

                        if (featureActivationFromSelection == "AVTX_FEATURE_ACTIVATION_DISABLED")
                        {
                            newContext.DeactivateFeature(knownFeature);
                        }
                    }

                    // For a storage taken from a pool, the pool entry in the collection's storage
                    // gets an attribute named after the storage key. It holds JSON of the item
                    // proxy and the collection's proxy, and DeleteStorageAction clears it under
                    // the same name.
                    if (data.PoolKey != null)
                    {
                        var poolEntry = collectionInfo.Context.Storage.LoadByOriginKey<IEntity>(data.PoolKey);
                        poolEntry.SetAttributeValue(
                            $"application/x-attribute.used-by-storage-{data.Key}",
                            ProxyBaseJsonSerializer.ToJson(
                                selection.Token,
                                new[] { itemProxy, ProxyBase.Get(collectionInfo.Context, collectionInfo.Context.Storage.LoadByOriginKey<IEntity>(collectionInfo.Key), null) },
                                null,
                                null,
                                false,
                                false,
                                false,
                                false,
                                false,
                                false,
                                true,
                                true,
                                true,
                                true));
                    }

                    // The base URL is written to the item before the commit, so it is saved
                    // together with the rest of the creation.
                    var baseUrl = ApplicationLayerStorageUtility.GetStorageBaseUrl(itemProxy);
                    item.SetAttributeValue("ATX_BASE_URL", baseUrl);

                    // Commit happens before external systems are linked, so linking runs only once
                    // the creation is committed.
                    scope.Commit();

                    LinkExternalSystems(data);

                    // The token keeps the caller's role, user and cancellation token but switches
                    // to the new storage's context, using the facet determined before the names
                    // were changed.
                    var requestToken = new ContextToken(
                        newContext,
                        selection.Token.Role,
                        selection.Token.User,
                        facet,
                        itemProxy.ElementType.DefaultView,
                        selection.Token.CancellationToken);

                    // On success, the result asks the view to open the item in the new context,
                    // and the message is filled with the storage's name.
                    return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(
                        null,
                        new[] { new FacetViewSelection(requestToken, itemProxy.Id) },
                        null,
                        null,
                        false,
                        null,
                        false,
                        false,
                        null),
                    OperationResultType.Success,
                    StorageWasCreated,
                    data.Name);
                }

                // Reached when the selection service cannot create the storage; the scope is
                // disposed without a commit.
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, StorageCouldNotBeCreated);
            }
        }
    }
}
