namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// How a pasted element is checked against the master model for elements that have the same
  /// hierarchy (useful for models with only one root node).
  /// </summary>
  public enum KnowledgeTreeHierarchyMode
  {
    /// <summary>No check: the pasted element is always added.</summary>
    None,
    /// <summary>An element of the master model with the same hierarchy is taken instead of the pasted one.</summary>
    SameHierarchy
  }
}
