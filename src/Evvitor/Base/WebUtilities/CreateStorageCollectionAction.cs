/*
 * Creates a storage collection from the item selected in a facet view, following the same pattern
 * as storage creation. CanExecute turns away viewers and consults StorageCollectionMetaData.
 * Execute applies name defaults inside a transaction, asks the storage selection service to create
 * the collection, marks any pool entry as used, commits, and returns a selection that reopens the
 * item. Unlike storage creation, Execute reads metadata against the application's storage context,
 * the result token keeps the current context, and no feature sync or external linking takes place.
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
using Evvitor.Base.Framework.Storage.StorageCreation;
using static Evvitor.Base.Resources;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// An implementation to create a storage collection.
    /// </summary>
    public class CreateStorageCollectionAction : IViewContentAction
    {
        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection != null &&
                selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            var item = proxy?.PrimaryEntity;
            var info = StorageCollectionMetaData.Get(selection.Token.Context, item as IItem);
            // Null metadata counts as not creatable, so the action is simply unavailable.
            return info?.CanCreated ?? false;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(
            FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            // The check is repeated so a direct call to Execute cannot create a collection that
            // CanExecute would refuse.
            if (!CanExecute(selection).Data)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    null,
                    OperationResultType.Error,
                    StorageCollectionCouldNotBeCreated);
            }

            var item = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;

            // The name defaults and the pool marking happen in this scope, and every early return
            // leaves it without calling Commit.
            using (var scope = new TransactionScope(item.Storage))
            {
                var context = selection.Token.Context;
                var proxy = ProxyBase.Get(context, item, null);
                var facet = context.Rules.DetermineFacet(item);

                // Each data culture that lacks a name gets the invariant-culture ID as its name,
                // the same rule CreateStorageAction applies.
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

                // Metadata here is read against WebApplication.Current.StorageContext, not the
                // token's context that CanExecute used.
                var info = StorageCollectionMetaData.Get(WebApplication.Current.StorageContext, item as IItem);
                if (info == null || !info.CanCreated)
                {
                    return new OperationDataResult<ViewContentActionResult>(
                        null,
                        OperationResultType.Error,
                        StorageCollectionCouldNotBeCreated);
                }

                var locator = ServiceLocator.Current.GetService<IStorageSelectionService>();

                // A false result falls through to the error return at the end of the scope.
                if (locator.TryCreateStorageCollection(info, out var storage))
                {
                    if (info.PoolKey != null)
                    {
                        var key = info.Context.Storage.LoadByOriginKey<IEntity>(info.PoolKey);
                        // The pool entry's used-by attribute is named after the collection key and
                        // holds JSON of the item proxy only.
                        key.SetAttributeValue($"application/x-attribute.used-by-storage-{info.Key}", ProxyBaseJsonSerializer.ToJson(selection.Token, proxy));
                    }

                    // Commit happens before the result is built, so the reopened view sees the
                    // committed collection.
                    scope.Commit();

                    // The token stays on the current context, with the same role, user and
                    // cancellation token and the facet determined before the names were changed.
                    var requestToken = new ContextToken(
                        context,
                        selection.Token.Role,
                        selection.Token.User,
                        facet,
                        proxy.ElementType.DefaultView,
                        selection.Token.CancellationToken);
                    return new OperationDataResult<ViewContentActionResult>(
                        new ViewContentActionResult(
                            null,
                            new[] { new FacetViewSelection(requestToken, proxy.Id) },
                            null,
                            null,
                            false,
                            null,
                            false,
                            false,
                            null),
                        OperationResultType.Success,
                        StorageCollectionWasCreated,
                        info.Name);
                }

                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, StorageCollectionCouldNotBeCreated);
            }
        }
    }
}
