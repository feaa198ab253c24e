using System;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Plugin.Base.Services;
using Xunit;

namespace Evvitor.Tests
{
    // The program's storage selection for databases (DatabaseStorageSelectionService: the system administration storage,
    // a collection and a tenant made from the configuration templates by name or by the tenant's template, each applied
    // as the program applies it) over memory storages: one temporary storage a level, told apart by the test's id.
    internal sealed class TemplateStorageSelection : DatabaseStorageSelectionService
    {
        internal const string DEFAULT_TEMPLATE = "77595E4F-D265-4BFB-B27C-6C8667C7E6C6";

        private readonly string _id = Guid.NewGuid().ToString("N");

        protected override string ProviderKey => "MemoryStorageProvider";

        protected override string GetConnectionString(string storageCollectionId = null, string tenantId = null) =>
            $"temporary=true;identity={_id}/{storageCollectionId}/{tenantId}";

        // A collection entry of the system administration storage, in the pool, made from its template as its creating
        // user, an administrator of the system administration, asks for it on a thread of his own (as his request).
        internal void CreateStorageCollection(IContext sysAdmin, string id, string pool)
        {
            var collection = StoragesApiTests.Item(sysAdmin.Storage, "OTX_STORAGE_COLLECTION", id, i => i.SetAttributeValue("ATX_POOL", CultureInfo.InvariantCulture, pool));
            ThreadManager.RunInNewThread(() =>
            {
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService("admin", sysAdmin.Storage.GetSystemUser()));
                Assert.True(TryCreateStorageCollection(StorageCollectionMetaData.Get(sysAdmin, collection), out _));
            });
        }

        // A storage entry of the collection, in the pool, connected to the collection's default template entry (as
        // StoragesV1.Create connects it) and made from it.
        internal void CreateStorage(StorageCollectionContext collection, string id, string pool)
        {
            var storage = StoragesApiTests.Item(collection.Storage, "OTX_STORAGE", id, i => i.SetAttributeValue("ATX_POOL", CultureInfo.InvariantCulture, pool));
            var use = collection.Storage.CreateTransientItem(ItemKind.CXN);
            use.Type = "CTX_USE_TEMPLATE";
            use.AddSourceItem(storage);
            use.AddTargetItem(collection.Storage.LoadByOriginKey<IItem>(DEFAULT_TEMPLATE));
            collection.Storage.StoreWithDependencies(use);
            Assert.True(TryCreateStorage(collection.StorageCollectionMetaData, StorageMetaData.Get(collection, storage), out _));
        }
    }
}
