/*
 * Bundles a set of hierarchy relations and a set of root nodes into one command object. Both
 * element types are nested in BuildHierarchyInformationFromRuleSetTypes. The object reports
 * IBuildHierarchyInformationFromRuleSetTypesCommand as its command type and has a settable count
 * of changed entities.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using static Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.BuildHierarchyInformationFromRuleSetTypes;


namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class BuildHierarchyInformationFromRuleSetTypesCommand
        : IBuildHierarchyInformationFromRuleSetTypesCommand
    {
        /// <summary>
        /// The passed sets are stored by reference, not copied, so later additions made by the
        /// caller or a handler show through both properties.
        /// </summary>
        public BuildHierarchyInformationFromRuleSetTypesCommand(HashSet<HierarchyRelation> hierarchyRelations,
            HashSet<RootNode> rootElements)
        {
            HierarchyRelations = hierarchyRelations;
            RootElements       = rootElements;
        }

        public int ChangedEntitiesCount { get; set; }

        public Type CommandType => typeof(IBuildHierarchyInformationFromRuleSetTypesCommand);

        public HashSet<HierarchyRelation> HierarchyRelations { get; }

        public HashSet<RootNode> RootElements { get; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
