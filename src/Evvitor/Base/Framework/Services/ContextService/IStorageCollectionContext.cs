using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.Framework.Services.ContextService
{
    /// <summary>
    /// The context of a storage collection; it hands out the contexts of its tenant storages. Its
    /// base context is the system administration context.
    /// </summary>
    public interface IStorageCollectionContext : IContext
    {
        string StorageCollectionId { get; }

        StorageCollectionMetaData StorageCollectionMetaData { get; }

        IStorageContext GetStorageContext(IEntity tenantEntity);

        IStorageContext GetStorageContext(string tenant);
    }
}
