using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.Framework.Services.ContextService
{
    /// <summary>
    /// The context of one tenant storage inside a storage collection; its base context is the
    /// storage collection context.
    /// </summary>
    public interface IStorageContext : IContext
    {
        /// <summary>
        /// The role the current user works with in this context.
        /// </summary>
        Role CurrentRole { get; }

        IUser CurrentUserEntity { get; }

        string CurrentUserName { get; }

        string StorageCollectionId { get; }

        StorageCollectionMetaData StorageCollectionMetaData { get; }

        string StorageId { get; }

        StorageMetaData StorageMetaData { get; }
    }
}
