/*
 * Models named parent-child hierarchies over primary keys belonging to a storage. The read-only
 * interface answers lookups by key and hierarchy name: single nodes, parents, children to a given
 * depth, roots, orphans and the path to a root. The writable interface adds cloning, importing,
 * removing and re-parenting of nodes, and every one of those except the import reports a bool
 * result. Both interfaces are disposable.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
  public interface IStorageHierarchy : IReadonlyStorageHierarchy
  {
    bool CloneOrUpdateNode(IHierarchyNode sourceNode, IHierarchyNode sourceParent = null);

    void ImportHierarchy(IReadonlyStorageHierarchy sourceHierarchy, HashSet<IPrimaryKey> relevantKeys = null);

    bool RemoveNodes(IEnumerable<IPrimaryKey> primaryKeys);

    /// <summary>
    /// The optional changes dictionary, keyed by primary key, defaults to null, so callers need not
    /// supply one.
    /// </summary>
    bool UpdateHierarchy(IPrimaryKey parentPrimaryKey, IPrimaryKey childPrimaryKey, string hierarchyName, Dictionary<IPrimaryKey, IHierarchyNode> changes = null);
  }

  public interface IReadonlyStorageHierarchy : System.IDisposable
  {
    IEnumerable<IHierarchyNode> Nodes { get; }

    IStorage Storage { get; }

    /// <summary>
    /// Depth defaults to 1 here and in GetChildPrimaryKeys.
    /// </summary>
    IEnumerable<IHierarchyNode> GetChildNodes(IPrimaryKey key, string hierarchyName, int depth = 1);

    IEnumerable<IPrimaryKey> GetChildPrimaryKeys(IPrimaryKey parentPrimaryKey, string hierarchyName, int depth = 1);

    IHierarchyNode GetNode(IPrimaryKey key, string hierarchyName);

    IEnumerable<IHierarchyNode> GetNodes(IPrimaryKey key);

    IEnumerable<IHierarchyNode> GetNodesByHierarchyName(string hierarchyName);

    IEnumerable<IPrimaryKey> GetOrphans(string hierarchyName);

    IPrimaryKey GetParentEntityPrimaryKey(IPrimaryKey entityPrimaryKey, string hierarchyName);

    IHierarchyNode GetParentNode(IPrimaryKey key, string hierarchyName);

    IEnumerable<IPrimaryKey> GetRootEntities(string hierarchyName);

    IEnumerable<IPrimaryKey> GetRootPathEntityPrimaryKeys(IPrimaryKey childPrimaryKey, string hierarchyName);

    IEnumerable<IHierarchyNode> GetRootPathNodes(IPrimaryKey key, string hierarchyName);

    bool IsContainedInHierarchy(IPrimaryKey primaryKey, string hierarchyName, IEnumerable<IPrimaryKey> rootNodePrimaryKeys);
  }
}
