namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Removes the parent key from the root elements of the hierarchies.
    /// </summary>
    public interface IRemoveParentKeyOnRootElementsCommand : IDbStorageCommand
    {
    }
}
