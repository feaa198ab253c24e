/*
 * Storage command carrying hierarchy relations and root nodes, both of types nested in
 * BuildHierarchyInformationFromRuleSetTypes. Because both are HashSets, equal entries are kept
 * only once.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

namespace Evvitor.Base.Framework
{
    public interface IBuildHierarchyInformationFromRuleSetTypesCommand : IDbStorageCommand
    {
        HashSet<BuildHierarchyInformationFromRuleSetTypes.HierarchyRelation> HierarchyRelations { get; }

        HashSet<BuildHierarchyInformationFromRuleSetTypes.RootNode> RootElements { get; }
    }
}
