using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  /// <summary>
  ///   Describes mode of the pasted element to check if elements that have same hierarchy exists in the master model. This
  ///   is useful for models with only one root node.
  /// </summary>
  public interface IRepoHierarchy
  {
    /// <summary>
    /// Describes mode of the pasted element to check if elements that have same hierarchy exists in the master model. This is useful for models with only one root node.
    /// </summary>
    KnowledgeTreeHierarchyMode KnowledgeTreeHierarchyMode { get; }
  }
}
