namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// Asks the storage to cache the permissions of one user.
    /// </summary>
    public interface ICacheUserPermissionsCommand : IDbStorageCommand
    {
        IUser User { get; }
    }
}
