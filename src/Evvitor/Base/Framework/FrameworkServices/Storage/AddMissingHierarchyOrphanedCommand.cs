/*
 * Carries a hierarchy name and a list of hierarchical type names under the command type
 * IAddMissingHierarchyOrphanedCommand, plus a count of changed entities that can be written back
 * after the command runs.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class AddMissingHierarchyOrphanedCommand : IAddMissingHierarchyOrphanedCommand
    {
        public AddMissingHierarchyOrphanedCommand(string hierarchyName, IEnumerable<string> hierarchicalTypes)
        {
            HierarchyName = hierarchyName;

            HierarchicalTypes = hierarchicalTypes;
        }

        public int ChangedEntitiesCount { get; set; }

        public IEnumerable<string> HierarchicalTypes { get; }

        public string HierarchyName { get; }

        /// <summary>
        /// This is an explicit implementation, so the reported command type is the interface, and
        /// it can be read only through an ICommandArgs reference.
        /// </summary>
        Type ICommandArgs.CommandType => typeof(IAddMissingHierarchyOrphanedCommand);

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
