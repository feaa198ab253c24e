using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Add missing orphan entries to the hierarchy.
    /// E.g. Changes from a replication.
    /// </summary>
    public interface IAddMissingHierarchyOrphanedCommand : IDbStorageCommand
    {
        /// <summary>
        /// Entity types whose orphaned entries are added to the named hierarchy.
        /// </summary>
        IEnumerable<string> HierarchicalTypes { get; }

        string HierarchyName { get; }
    }
}
