/*
 * Creates, looks up and removes storages at three levels: a tenant inside a storage collection, a
 * storage collection, and the sys admin storage. Every member follows the Try pattern, returning a
 * bool and handing results back through out parameters. Each create and get has two overloads, one
 * of which also returns the IStorageProvider. Removal is offered only at the tenant and collection
 * levels.
 */
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.Framework.Services
{
	public interface IStorageSelectionService : IService
	{
		/// <summary>
		/// The tenant is named by StorageMetaData within the collection given first.
		/// </summary>
		bool TryCreateStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage);

		bool TryCreateStorage(StorageCollectionMetaData storageCollection,
			StorageMetaData tenant,
			out IStorageProvider provider,
			out IStorage storage);

		bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection,
			out IStorageProvider provider,
			out IStorage storage);

		bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage);

		/// <summary>
		/// Sys admin storage needs no metadata, so these overloads take only out parameters.
		/// </summary>
		bool TryCreateSysAdmin(out IStorageProvider provider, out IStorage storage);

		bool TryCreateSysAdmin(out IStorage storage);

		/// <summary>
		/// The get overloads take the same parameters as the create overloads at each level.
		/// </summary>
		bool TryGetStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage);

		bool TryGetStorage(StorageCollectionMetaData storageCollection,
			StorageMetaData tenant,
			out IStorageProvider provider,
			out IStorage storage);

		bool TryGetStorageCollection(StorageCollectionMetaData storageCollection,
			out IStorageProvider provider,
			out IStorage storage);

		bool TryGetStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage);

		bool TryGetSysAdmin(out IStorage storage);

		bool TryGetSysAdmin(out IStorageProvider provider, out IStorage storage);

		/// <summary>
		/// Removal returns only success and gives back no storage or provider.
		/// </summary>
		bool TryRemoveStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant);

		bool TryRemoveStorageCollection(StorageCollectionMetaData storageCollection);
	}
}
