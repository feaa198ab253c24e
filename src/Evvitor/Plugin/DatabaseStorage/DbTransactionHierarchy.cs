/*
 * Keeps a transaction-local overlay of hierarchy trees on top of the storage's own hierarchy. It
 * holds one HierarchyTree per hierarchy name, keyed by primary key. Most reads look in the local
 * tree first and fall back to BaseHierarchy when the hierarchy name or the key is not held
 * locally; a few reads are local-only. Writes create GenericHierarchyNode entries and put each one
 * both into its tree and into the flat _hierarchyNodes set that Nodes exposes; RemoveNodes takes
 * them out of both. Dispose nulls every field, so members that touch the trees or the storage then
 * work on null fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies;
using Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies.HierarchyTree;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Plugin.DatabaseStorage
{
    /// <summary>
    /// Implements both the writable and the read-only hierarchy contracts; the DbStorage passed in
    /// supplies the base hierarchy that the read methods fall back to.
    /// </summary>
    public class DbTransactionHierarchy : IStorageHierarchy, IReadonlyStorageHierarchy, IDisposable
    {
        private bool _disposedValue;
        /// <summary>
        /// One tree per hierarchy name, created on first write through GetOrAdd; a name missing
        /// here is what sends most reads to the base hierarchy.
        /// </summary>
        private ConcurrentDictionary<string, HierarchyTree<IPrimaryKey, IHierarchyNode>> _hierarchy;
        /// <summary>
        /// Flat set of every node created locally across all trees; the write methods add to it and
        /// RemoveNodes removes from it, keeping it in step with the trees.
        /// </summary>
        private ConcurrentHashSet<IHierarchyNode> _hierarchyNodes;
        private DbStorage _storage;

        public DbTransactionHierarchy(DbStorage storage)
        {
            _storage = storage;

            _hierarchy = new ConcurrentDictionary<string, HierarchyTree<IPrimaryKey, IHierarchyNode>>();
            _hierarchyNodes = new ConcurrentHashSet<IHierarchyNode>();
        }

        public IEnumerable<IHierarchyNode> Nodes
        {
            get { return _hierarchyNodes; }
        }

        public IStorage Storage
        {
            get { return _storage; }
        }

        private IReadonlyStorageHierarchy BaseHierarchy
        {
            get { return _storage._hierarchy; }
        }

        /// <summary>
        /// Maps a node from another hierarchy onto this storage by looking up local entities
        /// through their OriginKey. It returns false when sourceNode is null or has no local
        /// entity; otherwise it inserts or re-parents the node and returns true.
        /// </summary>
        public bool CloneOrUpdateNode(IHierarchyNode sourceNode, IHierarchyNode sourceParent = null)
        {
            if (sourceNode is null) { return false; }

            // make sure that local node-keys exist
            var key = StorageUtility.LoadByOriginKey<IEntity>(Storage, sourceNode?.GetEntity()?.OriginKey)?.PrimaryKey;
            if (key is null) { return false; }
            // A null parentKey, from a null sourceParent or one without a local entity, makes a
            // new node a root and leaves an existing node under its current parent.
            var parentKey = StorageUtility.LoadByOriginKey<IEntity>(Storage, sourceParent?.GetEntity()?.OriginKey)?.PrimaryKey;

            var tree = _hierarchy.GetOrAdd(sourceNode.HierarchyName, _ =>
            {
                return new HierarchyTree<IPrimaryKey, IHierarchyNode>();
            });

            // An existing node is only re-parented, never detached, and keeps its node instance.
            if (tree.TryGetValue(key, out var existingNode))
            {
                if (parentKey is not null) {
                    // The parent is cloned first, with no parent of its own, so it exists in the
                    // tree before Move; if it is new it is inserted as a root.
                    CloneOrUpdateNode(sourceParent);

                    tree.Move(key, parentKey);
                    existingNode.ParentKey = parentKey;
                }
                return true;
            }

            var newNode = new GenericHierarchyNode(key, sourceNode.HierarchyName, parentKey);
            if (parentKey is not null)
            {
                // Same ordering as above: the parent must be in the tree before the child can be
                // inserted beneath it.
                CloneOrUpdateNode(sourceParent);

                tree.InsertOrUpdate(parentKey, key, newNode);
            }
            else
            {
                tree.InsertOrUpdate(key, newNode);
            }
            // Only newly created nodes reach the flat set; re-parented ones are already in it.
            _hierarchyNodes.Add(newNode);

            return true;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Depth 1 returns direct children, any negative depth returns all descendants, a depth
        /// above 1 returns descendants down to that depth, and 0 returns nothing. Only the local
        /// tree is read.
        /// </summary>
        public IEnumerable<IHierarchyNode> GetChildNodes(IPrimaryKey key, string hierarchyName, int depth = 1)
        {
            if (key is null) { return Enumerable.Empty<IHierarchyNode>(); }
            if (depth == 0) { return Enumerable.Empty<IHierarchyNode>(); }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return Enumerable.Empty<IHierarchyNode>(); }
            if (!_hierarchy.TryGetValue(hierarchyName, out var tree)) { return Enumerable.Empty<IHierarchyNode>(); }

            if (depth == 1)
            {
                return tree.GetChildren(key);
            }
            if (depth <= -1)
            {
                return tree.GetDescendants(key);
            }

            return tree.GetDescendants(key, depth);
        }

        public IEnumerable<IPrimaryKey> GetChildPrimaryKeys(IPrimaryKey parentPrimaryKey, string hierarchyName, int depth = 1)
        {
            if (parentPrimaryKey is null) { return Enumerable.Empty<IPrimaryKey>(); }
            if (depth == 0) { return Enumerable.Empty<IPrimaryKey>(); }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return Enumerable.Empty<IPrimaryKey>(); }

            // Falls back to the base hierarchy when the hierarchy name is not held locally, and
            // below when the parent key is not in the local tree.
            if (!_hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return BaseHierarchy.GetChildPrimaryKeys(parentPrimaryKey, hierarchyName, depth);
            }

            if (!tree.TryGetValue(parentPrimaryKey, out var parentNode))
            {
                return BaseHierarchy.GetChildPrimaryKeys(parentPrimaryKey, hierarchyName, depth);
            }

            // The parent is known locally, so its subtree is walked in the local tree.
            return GetChildEntitiesFromStorage(parentPrimaryKey, hierarchyName, depth, new HashSet<IPrimaryKey>());
        }

        /// <summary>
        /// Returns null, not an empty sequence, for a blank or locally unknown name; it reads only
        /// the local tree.
        /// </summary>
        public IEnumerable<IPrimaryKey> GetEntitiesByHierarchyName(string hierarchyName)
        {
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return null; }
            if (!_hierarchy.TryGetValue(hierarchyName, out var tree)) { return null; }

            return tree.Nodes
                .Select(n => n.Key);
        }

        public IHierarchyNode GetNode(IPrimaryKey key, string hierarchyName)
        {
            if (key is null) { return null; }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return null; }


            // Local function capturing key and hierarchyName, used for both fallback cases below.
            IHierarchyNode GetBaseNode()
            {
                return BaseHierarchy.GetNode(key, hierarchyName);
            }

            if (!_hierarchy.TryGetValue(hierarchyName, out var tree)) { return GetBaseNode();}

            if (!tree.TryGetValue(key, out var node)) { return GetBaseNode();}

            return node;
        }

        /// <summary>
        /// Collects matching nodes from every local tree plus the base hierarchy; the HashSet drops
        /// duplicates. ToList takes a snapshot of the trees before they are enumerated.
        /// </summary>
        public IEnumerable<IHierarchyNode> GetNodes(IPrimaryKey key)
        {
            if (key is null) { return Enumerable.Empty<IHierarchyNode>(); }

            var list = new HashSet<IHierarchyNode>();
            foreach (var tree in _hierarchy.Values.ToList())
            {
                if (!tree.TryGetValue(key, out var node)) { continue; }
                list.Add(node);
            }

            //   get entries from base
            list.UnionWith(BaseHierarchy.GetNodes(key));

            return list;
        }

        public IEnumerable<IHierarchyNode> GetNodesByHierarchyName(string hierarchyName)
        {
            // A null name is replaced by an empty string because ConcurrentDictionary rejects null
            // keys; the base hierarchy still receives the name as passed.
            if (!_hierarchy.TryGetValue(hierarchyName ?? string.Empty, out var tree))
            {
                return BaseHierarchy.GetNodesByHierarchyName(hierarchyName);
            }

            return tree.Nodes
                .Select(tn => tn.Value);
        }

        /// <summary>
        /// Orphans are reported as the root entities, so a blank name throws here too.
        /// </summary>
        public IEnumerable<IPrimaryKey> GetOrphans(string hierarchyName)
        {
            return GetRootEntities(hierarchyName);
        }

        public IPrimaryKey GetParentEntityPrimaryKey(IPrimaryKey entityPrimaryKey, string hierarchyName)
        {
            return GetParentNode(entityPrimaryKey, hierarchyName)?.Key;
        }

        public IHierarchyNode GetParentNode(IPrimaryKey key, string hierarchyName)
        {
            if (key is null) { return null; }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return null; }

            if (!_hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return BaseHierarchy.GetParentNode(key, hierarchyName);
            }

            return tree.GetParent(key);
        }

        public IEnumerable<IPrimaryKey> GetRootEntities(string hierarchyName)
        {
            // Unlike the other lookups, a blank name throws instead of returning an empty result.
            if (string.IsNullOrWhiteSpace(hierarchyName)) { throw new ArgumentNullException(nameof(hierarchyName)); }

            if (!_hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return BaseHierarchy.GetRootEntities(hierarchyName);
            }

            // ToList returns a snapshot of the root keys.
            return tree.RootNodes
                .Select(tn => tn.Key)
                .ToList();
        }

        public IEnumerable<IPrimaryKey> GetRootPathEntityPrimaryKeys(IPrimaryKey childPrimaryKey, string hierarchyName)
        {
            return GetRootPathNodes(childPrimaryKey, hierarchyName)
                .Select(node => node.Key)
                .ToList();
        }

        public IEnumerable<IHierarchyNode> GetRootPathNodes(IPrimaryKey key, string hierarchyName)
        {
            if (key is null) { return Enumerable.Empty<IHierarchyNode>(); }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return Enumerable.Empty<IHierarchyNode>(); }

            if (!_hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return BaseHierarchy.GetRootPathNodes(key, hierarchyName);
            }

            return tree.GetAncestors(key).Reverse().ToList();
        }

        public void ImportHierarchy(IReadonlyStorageHierarchy sourceHierarchy, HashSet<IPrimaryKey> relevantKeys = null)
        {
            if (sourceHierarchy is null)
            {
                return;
            }
            // Each source node is cloned together with its parent in the source hierarchy; nodes
            // without a matching local entity are skipped, because CloneOrUpdateNode returns false
            // for them.
            foreach (var node in sourceHierarchy.Nodes)
            {
                var parentNode = sourceHierarchy.GetParentNode(node.Key, node.HierarchyName);
                CloneOrUpdateNode(node, parentNode);
            }
        }

        /// <summary>
        /// True when any of rootNodePrimaryKeys is among the ancestor keys of primaryKey in the
        /// local tree. A null key, a blank name or an empty root list gives false; an unknown
        /// hierarchy name defers to the base hierarchy.
        /// </summary>
        public bool IsContainedInHierarchy(IPrimaryKey primaryKey, string hierarchyName, IEnumerable<IPrimaryKey> rootNodePrimaryKeys)
        {
            if (primaryKey is null) { return false; }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return false; }
            if (rootNodePrimaryKeys.IsEmpty()) { return false; }
            if (!_hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return BaseHierarchy.IsContainedInHierarchy(primaryKey, hierarchyName, rootNodePrimaryKeys);
            }

            var ancestorKeys = tree.GetAncestorKeys(primaryKey)
                .ToHashSet();

            return rootNodePrimaryKeys.Any(r => ancestorKeys.Contains(r));
        }

        /// <summary>
        /// Local-only check: true just when the entity's key is in this transaction's tree for that
        /// name.
        /// </summary>
        public bool IsContainedInTransactionHierarchy(IEntity entity, string hierarchyName)
        {
            if (entity is null) { return false; }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return false; }

            if (!_hierarchy.TryGetValue(hierarchyName, out var tree)) { return false; }

            return tree.TryGetValue(entity.PrimaryKey, out var node);
        }

        /// <summary>
        /// Walks the storage's children recursively, one level per call. A child is linked only
        /// when it is not already in the local tree, so a parent set in this transaction is not
        /// overwritten. Recursion still descends into children that were already present.
        /// </summary>
        public void LoadChildrenFromStorage(IEntity parentEntity, string hierarchyName)
        {
            if (parentEntity is null)
            {
                return;
            }

            var children = Storage.GetChildEntities(parentEntity, hierarchyName, 1);

            foreach (var child in children)
            {
                if (!_hierarchy.TryGetValue(hierarchyName, out var tree)
                    || !tree.TryGetValue(child.PrimaryKey, out var links))
                {
                    UpdateHierarchy(parentEntity.PrimaryKey, child.PrimaryKey, hierarchyName);
                }

                LoadChildrenFromStorage(child, hierarchyName);
            }
        }

        public void LoadRootPathFromStorage(IEntity childEntity, string hierarchyName)
        {
            if (childEntity is null)
            {
                return;
            }

            // The loop treats each element as the parent of the next, so the list must run from
            // the root down to childEntity. For example, [A, B, C] links A to B and B to C.
            var storageNodes = Storage.GetRootPathEntities(childEntity, hierarchyName).Append(childEntity).ToList();

            for (var index = 0; index < storageNodes.Count - 1; index++)
            {
                if (!_hierarchy.TryGetValue(hierarchyName, out var tree)
                    || !tree.TryGetValue(storageNodes[index + 1].PrimaryKey, out var links))
                {
                    UpdateHierarchy(storageNodes[index].PrimaryKey, storageNodes[index + 1].PrimaryKey, hierarchyName);
                }
            }
        }

        /// <summary>
        /// Removes each key from every local tree and from the flat set. It returns true in all
        /// cases, including null or empty input.
        /// </summary>
        public bool RemoveNodes(IEnumerable<IPrimaryKey> primaryKeys)
        {
            if (primaryKeys is null) { return true; }
            if (primaryKeys.IsEmpty()) { return true; }

            foreach (var key in primaryKeys)
            {
                foreach (var item in _hierarchy.ToList())
                {
                    if (item.Value.TryRemove(key, out var node))
                    {
                        // TryRemove yields the tree entry, whose Value is the hierarchy node held
                        // in the flat set.
                        _hierarchyNodes.Remove(node.Value);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sets or clears the parent of childPrimaryKey, creating missing nodes on the way. Newly
        /// created nodes are also recorded in changes when it is given. It returns false for a null
        /// child, a blank name, a self-parent or a parent that would create a cycle.
        /// </summary>
        public bool UpdateHierarchy(
            IPrimaryKey parentPrimaryKey,
            IPrimaryKey childPrimaryKey,
            string hierarchyName,
            Dictionary<IPrimaryKey, IHierarchyNode> changes = null)
        {
            if (childPrimaryKey is null) { return false; }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return false; }

            IHierarchyNode parentNode = null;

            // make sure that local node-keys exist
            var tree = _hierarchy.GetOrAdd(hierarchyName, _ =>
            {
                return new HierarchyTree<IPrimaryKey, IHierarchyNode>();
            });

            if (parentPrimaryKey is not null)
            {
                // A parent absent from the tree is created with no parent of its own, so it
                // becomes a root; an existing parent node is returned unchanged.
                parentNode = PersistNode(parentPrimaryKey, null);
            }

            var childNode = PersistNode(childPrimaryKey, parentPrimaryKey);

            // Returns the existing node, or inserts a new one at root level; the child is then
            // moved under its parent further below.
            IHierarchyNode PersistNode(IPrimaryKey primaryKeyToAdd, IPrimaryKey parentPrimaryKey)
            {
                if (tree.TryGetValue(primaryKeyToAdd, out var existingLink))
                {
                    return existingLink;
                }

                var genericNode = new GenericHierarchyNode(primaryKeyToAdd, hierarchyName, parentPrimaryKey);

                if (changes is not null) { changes[genericNode.Key] = genericNode; }
                _hierarchyNodes.Add(genericNode);

                return tree.InsertOrUpdate(genericNode.Key, genericNode);
            }

            // This holds the current parent node, not a key; the comparison below uses its Key.
            var currentParentNode = tree.GetParent(childNode.Key);

            // A null parent turns the child into a root: its ParentKey is cleared and it is
            // detached from any current parent.
            if (parentPrimaryKey is null)
            {
                childNode.ParentKey = parentPrimaryKey;
                if (currentParentNode is not null)
                {
                    tree.UnsetParent(childPrimaryKey);
                }

                return true;
            }

            // Refuses a link under which the child would become its own ancestor. With A→B→C,
            // UpdateHierarchy(C, A) finds A among C's ancestors and returns false. Both nodes have
            // already been created by this point.
            if (IsContainedInHierarchy(parentPrimaryKey, hierarchyName, childPrimaryKey.YieldThis().ToList())) { return false; }
            if (parentPrimaryKey.Equals(childPrimaryKey)) { return false; }
            childNode.ParentKey = parentPrimaryKey;
            // Move runs only when the parent actually changes, judged by comparing the keys of the
            // new and current parent nodes.
            if (!parentNode.Key.Equals(currentParentNode?.Key)) {
                tree.Move(childPrimaryKey, parentPrimaryKey);
            }

            return true;
        }

        /// <summary>
        /// Clears all references once; later calls do nothing, and the disposing flag is not
        /// consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _hierarchy = null;
                _hierarchyNodes = null;
                _storage = null;
                _disposedValue = true;
            }
        }

        /// <summary>
        /// Despite its name, this walks the local tree and gathers keys into children. Depth drops
        /// by one per level, so a negative depth never reaches 0 and covers the whole subtree. With
        /// depth 2, it collects the direct children and then their children before the next call
        /// stops at 0.
        /// </summary>
        private IEnumerable<IPrimaryKey> GetChildEntitiesFromStorage(IPrimaryKey parentKey, string hierarchyName, int depth, HashSet<IPrimaryKey> children)
        {
            if (parentKey is null) { return children; }
            if (depth == 0) { return children; }
            if (string.IsNullOrWhiteSpace(hierarchyName)) { return children; }
            if (!_hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return BaseHierarchy.GetChildPrimaryKeys(parentKey, hierarchyName, depth);
            }

            if (!tree.TryGetValue(parentKey, out var parentNode))
            {
                return BaseHierarchy.GetChildPrimaryKeys(parentKey, hierarchyName, depth);
            }

            var storageChildren = tree.GetChildren(parentKey)
                .Select(c => c.Key)
                .ToList();

            foreach (var storageChild in storageChildren)
            {
                children.Add(storageChild);

                // Each level gets a fresh set whose contents are merged back; the HashSet absorbs
                // keys that are reached more than once.
                var grandChildren = new HashSet<IPrimaryKey>();
                children.UnionWith(GetChildEntitiesFromStorage(storageChild, hierarchyName, (depth - 1), grandChildren));
            }

            return children;
        }
    }
}
