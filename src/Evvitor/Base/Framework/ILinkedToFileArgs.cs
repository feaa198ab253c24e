namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Searches entities linked to a file.
    /// </summary>
    public interface ILinkedToFileArgs : IQueryArgs
    {
        /// <summary>
        /// The file to search links for.
        /// </summary>
        IFile File { get; }
    }
}
