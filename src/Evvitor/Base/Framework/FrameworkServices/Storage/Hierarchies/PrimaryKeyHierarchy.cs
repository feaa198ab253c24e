/*
 * Keeps in-memory hierarchies of primary keys, with one tree per hierarchy name in _hierarchy and
 * a flat set of every node added to those trees. Writes come through CloneOrUpdateNode, which maps
 * nodes from another hierarchy onto this Storage's keys by origin key, and through
 * ImportHierarchy, which drives it. UpdateHierarchy links a child under a parent or makes it a
 * root, and RemoveNodes deletes keys from every tree. Reads look up the named tree and delegate to
 * it. Most of them answer a null key, a blank name or an unknown hierarchy with an empty result or
 * null, while GetRootEntities throws on a blank name. Dispose drops all three references.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies.HierarchyTree;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies
{
    /// <summary>
    /// This is an in-memory implementation of a hierarchy-as-a-layer above the storage
    /// </summary>
    public class PrimaryKeyHierarchy : IStorageHierarchy
    {
        /// <summary>
        /// Trees are created on demand by GetOrAdd in CloneOrUpdateNode and UpdateHierarchy, and no
        /// member of this class removes a whole tree.
        /// </summary>
        protected ConcurrentDictionary<string, HierarchyTree<IPrimaryKey, IHierarchyNode>> _hierarchy;

        /// <summary>
        /// This property holds all hierarchy nodes. This avoids LINQquery over the entire hierarchy tree
        /// </summary>
        protected ConcurrentHashSet<IHierarchyNode> _hierarchyNodes;
        /// <summary>
        /// Makes the body of Dispose run only on the first call.
        /// </summary>
        private bool _disposedValue;

        public PrimaryKeyHierarchy(IStorage storage)
        {
            // A null storage fails construction, because CloneOrUpdateNode needs Storage to
            // resolve origin keys into local primary keys.
            Storage = storage ?? throw new ArgumentException(nameof(storage));

            _hierarchy = new ConcurrentDictionary<string, HierarchyTree<IPrimaryKey, IHierarchyNode>>();
            _hierarchyNodes = new ConcurrentHashSet<IHierarchyNode>();
        }

        /// <inheritdoc />
        public IEnumerable<IHierarchyNode> Nodes => _hierarchyNodes;

        public IStorage Storage { get; private set; }

        /// <summary>
        /// Finds the entity in Storage whose origin key matches the source node's entity and uses
        /// its primary key as the local key. It returns false if there is no source node or no
        /// matching entity. The parent is resolved the same way. If the parent does not resolve, a
        /// new node is inserted as a root and an existing node keeps its place. For example, a
        /// source child that maps to T with a parent that maps to P makes sure P exists, then
        /// inserts or moves T under P.
        /// </summary>
        public bool CloneOrUpdateNode(IHierarchyNode sourceNode, IHierarchyNode sourceParent = null)
        {
            if (sourceNode is null)
            {
                return false;
            }

            var targetKey = this.Storage
                .LoadByOriginKey<IEntity>(sourceNode is null ? null : HierarchyUtility.GetEntity(sourceNode)?.OriginKey)?.PrimaryKey;
            if (targetKey is null)
            {
                return false;
            }

            var parentTargetKey = this.Storage
                .LoadByOriginKey<IEntity>(sourceParent is null ? null : HierarchyUtility.GetEntity(sourceParent)?.OriginKey)?.PrimaryKey;

            var tree = this._hierarchy.GetOrAdd(sourceNode.HierarchyName, _ => new HierarchyTree<IPrimaryKey, IHierarchyNode>());
            // A node that already exists is re-parented only when the parent resolved. It is not
            // added to _hierarchyNodes again.
            if (tree.TryGetValue(targetKey, out var existingNode))
            {
                if (parentTargetKey is not null)
                {
                    // The recursive call passes no grandparent, so a parent that does not exist
                    // yet goes in as a root. It still has to exist before the child can be moved
                    // under it.
                    this.CloneOrUpdateNode(sourceParent);
                    tree.Move(targetKey, parentTargetKey);
                    // Keeps the node's own ParentKey in step with its position in the tree.
                    existingNode.ParentKey = parentTargetKey;
                }

                return true;
            }

            var hierarchyNode = new GenericHierarchyNode(targetKey, sourceNode.HierarchyName, parentTargetKey);
            if (parentTargetKey is not null)
            {
                this.CloneOrUpdateNode(sourceParent);
                tree.InsertOrUpdate(parentTargetKey, targetKey, hierarchyNode);
            }
            else
            {
                tree.InsertOrUpdate(targetKey, hierarchyNode);
            }

            // Only newly created nodes are added, so Nodes holds each local node once.
            this._hierarchyNodes.Add(hierarchyNode);

            return true;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public virtual IEnumerable<IHierarchyNode> GetChildNodes(IPrimaryKey key, string hierarchyName, int depth = 1)
        {
            if (key is null)
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            // depth chooses the result. Zero returns nothing, 1 returns direct children, any
            // negative value returns all descendants, and a positive value such as 3 returns
            // descendants down to that many levels.
            if (depth == 0)
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            if (!this._hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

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

        /// <inheritdoc />
        public virtual IEnumerable<IPrimaryKey> GetChildPrimaryKeys(IPrimaryKey parentPrimaryKey, string hierarchyName, int depth = 1)
        {
            // The keys are copied into a list, so the caller gets a snapshot instead of a query
            // that is evaluated later.
            return
                this
                    .GetChildNodes(parentPrimaryKey, hierarchyName, depth)
                    .Select(x => x.Key)
                    .ToList();
        }

        /// <inheritdoc />
        public IHierarchyNode GetNode(IPrimaryKey key, string hierarchyName)
        {
            if (key is null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                return null;
            }

            if (!this._hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return null;
            }

            if (!tree.TryGetValue(key, out var node))
            {
                return null;
            }

            return node;
        }

        /// <inheritdoc />
        public IEnumerable<IHierarchyNode> GetNodes(IPrimaryKey key)
        {
            if (key is null)
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            // The same primary key can sit in several named trees. The result holds the matching
            // node from each tree that contains the key.
            var nodes = new List<IHierarchyNode>();
            foreach (var tree in this._hierarchy.Values.ToList())
            {
                // _hierarchy.Values.ToList() is important here, to avoid unintentionally modifying _hierarchy.Values itself
                if (tree.TryGetValue(key, out var node))
                {
                    nodes.Add(node);
                }
            }

            return nodes;
        }

        /// <inheritdoc />
        public IEnumerable<IHierarchyNode> GetNodesByHierarchyName(string hierarchyName)
        {
            // A null name is swapped for the empty string, because ConcurrentDictionary throws on
            // a null key.
            if (!this._hierarchy.TryGetValue(hierarchyName ?? string.Empty, out var tree))
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            // This projection is lazy, so it reads the tree when it is enumerated, not when this
            // method is called.
            return tree.Nodes.Select(tn => tn.Value);
        }

        /// <inheritdoc />
        public IEnumerable<IPrimaryKey> GetOrphans(string hierarchyName)
        {
            // Orphans are defined here as exactly the root keys of the tree.
            return this.GetRootEntities(hierarchyName);
        }

        /// <inheritdoc />
        public virtual IPrimaryKey GetParentEntityPrimaryKey(IPrimaryKey entityPrimaryKey, string hierarchyName)
        {
            // Null is returned when the key, the hierarchy or the parent is missing.
            return this.GetParentNode(entityPrimaryKey, hierarchyName)?.Key;
        }

        /// <inheritdoc />
        public virtual IHierarchyNode GetParentNode(IPrimaryKey key, string hierarchyName)
        {
            if (key is null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                return null;
            }

            if (!this._hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return null;
            }

            return tree.GetParent(key);
        }

        /// <inheritdoc />
        public virtual IEnumerable<IPrimaryKey> GetRootEntities(string hierarchyName)
        {
            // Unlike the other lookups, a null, empty or whitespace name throws
            // ArgumentNullException instead of returning an empty result.
            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                throw new ArgumentNullException(nameof(hierarchyName));
            }

            if (!this._hierarchy.TryGetValue(hierarchyName, out HierarchyTree<IPrimaryKey, IHierarchyNode> tree))
            {
                return Enumerable.Empty<IPrimaryKey>();
            }

            var keys = tree.RootNodes.Select(tn => tn.Key).ToList();

            return keys;
        }

        /// <inheritdoc />
        public virtual IEnumerable<IPrimaryKey> GetRootPathEntityPrimaryKeys(IPrimaryKey childPrimaryKey, string hierarchyName)
        {
            return
                this
                    .GetRootPathNodes(childPrimaryKey, hierarchyName)
                    .Select(a => a.Key)
                    .ToList();
        }

        /// <inheritdoc />
        public virtual IEnumerable<IHierarchyNode> GetRootPathNodes(IPrimaryKey key, string hierarchyName)
        {
            if (key is null)
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            if (!this._hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return Enumerable.Empty<IHierarchyNode>();
            }

            // The ancestor sequence is reversed, so the path reads in the opposite order to
            // GetAncestors, and it is copied into a list.
            return tree.GetAncestors(key).Reverse().ToList();
        }

        /// <summary>
        /// When relevantKeys counts as empty, every source node is copied. Otherwise only nodes
        /// whose source keys are in the set are copied, and a parent is passed on only if its key
        /// is in the set as well. A relevant child of an irrelevant parent therefore goes in as a
        /// root, or stays where it is if it already exists.
        /// </summary>
        public void ImportHierarchy(IReadonlyStorageHierarchy sourceHierarchy, HashSet<IPrimaryKey> relevantKeys = null)
        {
            if (sourceHierarchy is null)
            {
                return;
            }

            foreach (var sourceNode in sourceHierarchy.Nodes)
            {
                var sourceParentNode = sourceHierarchy.GetParentNode(sourceNode.Key, sourceNode.HierarchyName);

                if (relevantKeys.IsEmpty() || relevantKeys.Contains(sourceNode.Key))
                {
                    CloneOrUpdateNode(sourceNode, relevantKeys.IsEmpty() || relevantKeys.Contains(sourceParentNode?.Key) ? sourceParentNode : null);
                }
            }
        }

        /// <inheritdoc />
        public virtual bool IsContainedInHierarchy(IPrimaryKey primaryKey, string hierarchyName, IEnumerable<IPrimaryKey> rootNodePrimaryKeys)
        {
            if (primaryKey is null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                return false;
            }

            if (rootNodePrimaryKeys.IsEmpty())
            {
                return false;
            }

            if (!this._hierarchy.TryGetValue(hierarchyName, out var tree))
            {
                return false;
            }

            // A hash set makes each root key check below a constant-time lookup.
            var ancestorKeys = tree.GetAncestorKeys(primaryKey).ToHashSet();

            // Returns true if any of the given keys is among the ancestor keys of primaryKey.
            // UpdateHierarchy uses this to detect cycles.
            return rootNodePrimaryKeys.Any(r => ancestorKeys.Contains(r));
        }

        /// <summary>
        /// Always returns true. A null or empty input simply removes nothing.
        /// </summary>
        public virtual bool RemoveNodes(IEnumerable<IPrimaryKey> primaryKeys)
        {
            if (primaryKeys is null)
            {
                return true;
            }

            if (primaryKeys.IsEmpty())
            {
                return true;
            }

            foreach (var primaryKey in primaryKeys)
            {
                // Proxy keys are unwrapped to their origin primary key before the lookup, and that
                // unwrapped key is what is removed from the trees.
                var normalizedPrimaryKey = primaryKey is PrimaryKeyProxy proxy ? proxy.OriginPrimaryKey : primaryKey;
                // Each key is removed from every named tree, not only from one hierarchy.
                foreach (var hierarchy in this._hierarchy.ToList())
                {
                    if (hierarchy.Value.TryRemove(normalizedPrimaryKey, out var removedNode))
                    {
                        // The removed node also leaves the flat set, so Nodes stops listing it.
                        this._hierarchyNodes.Remove(removedNode.Value);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This method should not be used for changes fetched from the database, when clients load all the tracked entities of the database.
        /// This can be used if only the changes of a client should be tracked.
        /// </summary>
        public virtual bool UpdateHierarchy(IPrimaryKey parentPrimaryKey, IPrimaryKey childPrimaryKey, string hierarchyName, Dictionary<IPrimaryKey, IHierarchyNode> changes)
        {
            if (childPrimaryKey is null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                return false;
            }

            // Asking for an unknown hierarchy name creates an empty tree for it, even if the call
            // later returns false.
            var tree = this._hierarchy.GetOrAdd(hierarchyName, _ => new HierarchyTree<IPrimaryKey, IHierarchyNode>());

            // Returns an existing node unchanged. Otherwise it creates a node with the given
            // ParentKey, records it in changes and the flat set, and inserts it as a root. Any
            // tree link under the parent is made afterwards by Move.
            IHierarchyNode EnsureNode(IPrimaryKey primaryKeyToAdd, IPrimaryKey parentPrimaryKey)
            {
                if (tree.TryGetValue(primaryKeyToAdd, out var foundNode))
                {
                    return foundNode;
                }

                var newNode = new GenericHierarchyNode(primaryKeyToAdd, hierarchyName, parentPrimaryKey);

                if (changes is not null)
                {
                    changes[newNode.Key] = newNode;
                }

                this._hierarchyNodes.Add(newNode);
                return tree.InsertOrUpdate(newNode.Key, newNode);
            }

            IHierarchyNode parentNode = null;
            if (parentPrimaryKey is not null)
            {
                // The parent is ensured with no parent of its own, so a new parent becomes a root.
                parentNode = EnsureNode(parentPrimaryKey, null);
            }

            var childNode = EnsureNode(childPrimaryKey, parentPrimaryKey);

            // This is the parent the child has in the tree before this call, not the requested
            // one.
            var changedParentNode = tree.GetParent(childNode.Key);

            if (parentPrimaryKey is null)
            {
                // set to root object
                childNode.ParentKey = parentPrimaryKey;
                // Detaches the child only when it actually had a parent. A node that is already a
                // root needs no change.
                if (changedParentNode is not null)
                {
                    tree.UnsetParent(childPrimaryKey);
                }

                return true;
            }
            else
            {
                // Passing the child as the only root key asks whether the child is an ancestor of
                // the proposed parent. Linking them in that case would form a cycle. Both nodes
                // were already ensured above, so a refused link still leaves any newly created
                // nodes in the tree and in changes.
                if (this.IsContainedInHierarchy(parentPrimaryKey, hierarchyName, childPrimaryKey.YieldThis().ToList()))
                {
                    return false;
                }

                if (parentPrimaryKey.Equals(childPrimaryKey))
                {
                    return false;
                }
                childNode.ParentKey = parentPrimaryKey;

                // The child moves only if its tree parent differs from the requested one. For
                // example, a new child is a root with no parent, so the null key does not equal P
                // and it is moved under P. If it already sits under P, nothing changes.
                if (!parentNode.Key.Equals(changedParentNode?.Key))
                {
                    tree.Move(childPrimaryKey, parentPrimaryKey);
                }
            }

            return true;
        }

        /// <inheritdoc />
        protected virtual void Dispose(bool disposing)
        {
            // Releases the references only once. Later calls do nothing.
            if (!this._disposedValue)
            {
                this._hierarchy = null;
                this._hierarchyNodes = null;
                this.Storage = null;

                this._disposedValue = true;
            }
        }
    }
}
