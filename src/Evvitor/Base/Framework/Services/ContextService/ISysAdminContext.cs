namespace Evvitor.Base.Framework.Services.ContextService
{
    /// <summary>
    /// The context of the system administration storage, the root of the context chain; it hands
    /// out the contexts of the storage collections and keeps the pools and external systems.
    /// </summary>
    public interface ISysAdminContext : IContext
    {
        IStorageCollectionContext GetStorageCollectionContext(IEntity entity);

        IStorageCollectionContext GetStorageCollectionContext(string id);

        /// <summary>
        /// Maintains a storage pool item of the system administration storage.
        /// </summary>
        /// <returns>A value indicating whether the pool was maintained.</returns>
        bool MaintainPool(IItem pool);

        /// <summary>
        /// Brings the external system that an item of the system administration storage describes
        /// up to date after the item was created or changed.
        /// </summary>
        /// <returns>A value indicating whether the external system was updated.</returns>
        bool UpdateExternalSystem(IItem item);
    }
}
