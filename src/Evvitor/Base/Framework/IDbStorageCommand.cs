namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Base for commands that change database records.
    /// </summary>
    public interface IDbStorageCommand : ICommandArgs
    {
        /// <summary>
        /// Count of updated database records.
        /// </summary>
        /// <value>
        /// The changed entities count.
        /// </value>
        int ChangedEntitiesCount { get; set; }
    }
}
