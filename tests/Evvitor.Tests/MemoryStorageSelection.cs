/*
 * Hands the test's memory storages to code that asks the storage selection service for them. The
 * system administration storage comes from a field, and collection and tenant storages come from
 * two dictionaries looked up by metadata id. Every lookup and create call ends in Hand, which
 * reports success only when a storage was found. Create calls always report failure with a null
 * storage, and remove calls return false, so tests must fill the field and dictionaries before the
 * storages are asked for.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Tests
{
    // The storage selection service of the tests that host web applications (the program's selection services open
    // SQL Server databases only): the system administration storage, the collections' and the tenants' storages by id,
    // each of the memory storage provider. Storages are not created or removed here.
    internal sealed class MemoryStorageSelection : IStorageSelectionService
    {
        /// <summary>
        /// Null until a test sets it, and while it is null both TryGetSysAdmin overloads return
        /// false.
        /// </summary>
        internal IStorage SysAdmin;
        /// <summary>
        /// Ids match ignoring case, so a collection stored under "A" is found by the id "a".
        /// </summary>
        internal readonly Dictionary<string, IStorage> Collections = new Dictionary<string, IStorage>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, IStorage> Tenants = new Dictionary<string, IStorage>(StringComparer.OrdinalIgnoreCase);

        public int Sequence => 100;
        public string ServiceName => "Storage selection of the tests";

        public bool TryGetSysAdmin(out IStorage storage) => TryGetSysAdmin(out _, out storage);
        public bool TryGetSysAdmin(out IStorageProvider provider, out IStorage storage) => Hand(SysAdmin, out provider, out storage);
        public bool TryGetStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage) => TryGetStorageCollection(storageCollection, out _, out storage);
        public bool TryGetStorageCollection(StorageCollectionMetaData storageCollection, out IStorageProvider provider, out IStorage storage) => Hand(Collections, storageCollection?.Id, out provider, out storage);
        public bool TryGetStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage) => TryGetStorage(storageCollection, tenant, out _, out storage);
        /// <summary>
        /// The storage collection argument is not part of the key, so two tenants with the same id
        /// in different collections share one entry.
        /// </summary>
        public bool TryGetStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorageProvider provider, out IStorage storage) => Hand(Tenants, tenant?.Id, out provider, out storage);

        /// <summary>
        /// Every create overload passes a null storage, so it returns false with storage set to
        /// null, while still handing out the provider.
        /// </summary>
        public bool TryCreateStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage) => Hand(null, out _, out storage);
        public bool TryCreateStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorageProvider provider, out IStorage storage) => Hand(null, out provider, out storage);
        public bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection, out IStorageProvider provider, out IStorage storage) => Hand(null, out provider, out storage);
        public bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage) => Hand(null, out _, out storage);
        public bool TryCreateSysAdmin(out IStorageProvider provider, out IStorage storage) => Hand(null, out provider, out storage);
        public bool TryCreateSysAdmin(out IStorage storage) => Hand(null, out _, out storage);
        public bool TryRemoveStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant) => false;
        public bool TryRemoveStorageCollection(StorageCollectionMetaData storageCollection) => false;

        /// <summary>
        /// A null metadata object or id skips the lookup and yields false instead of passing null
        /// to TryGetValue.
        /// </summary>
        private static bool Hand(Dictionary<string, IStorage> storages, string id, out IStorageProvider provider, out IStorage storage) =>
            Hand(id != null && storages.TryGetValue(id, out var found) ? found : null, out provider, out storage);

        // The provider is loaded when asked for, once the test has registered it.
        private static bool Hand(IStorage found, out IStorageProvider provider, out IStorage storage)
        {
            // The provider is loaded on every call, including calls that return false.
            provider = PluginExtensions.LoadStorageProvider("MemoryStorageProvider");
            storage = found;
            return found != null;
        }
    }
}
