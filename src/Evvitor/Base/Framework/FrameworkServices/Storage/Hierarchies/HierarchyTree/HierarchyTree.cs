using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies.HierarchyTree
{
    /// <summary>
    /// Stores key-value-pairs in a hierarchical datastructure. Internally, <see cref="ConcurrentDictionary{TKey, TValue}"/> is used to enable read and write access on the tree in a multithreaded context.
    /// </summary>
    /// <typeparam name="TKey">Type of the key. Must be unique across the FULL tree, not only across a single node's children.</typeparam>
    /// <typeparam name="TValue">Valuetype of the tree.</typeparam>
    public class HierarchyTree<TKey, TValue>
    {
        private const string DuplicateKeyExceptionMessage = "A node with key '{0}' already exists.";
        private const string KeyNotFoundExceptionMessage = "No node with key {0} found.";

        /// <summary>
        /// Shortcut to the <see cref="HierarchyNode{TKey, TValue}"/>-instances which have no parent. This dictionary enables
        /// trivial removal of root nodes.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, HierarchyNode<TKey, TValue>> _rootNodes = new ConcurrentDictionary<TKey, HierarchyNode<TKey, TValue>>();

        /// <summary>
        /// Shortcut to all <see cref="HierarchyNode{TKey, TValue}"/>-instances. Could be iterated to gain all values of the tree. The dictionary of this tree is required to be able
        /// to link certain hierarchy nodes across different subtrees.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, HierarchyNode<TKey, TValue>> _nodes = new ConcurrentDictionary<TKey, HierarchyNode<TKey, TValue>>();

        /// <summary>
        /// Gets the total count of nodes in this tree.
        /// </summary>
        public int Count => _nodes.Count;
        /// <summary>
        /// Provides read-access to all nodes of this tree. This includes root-nodes (<see cref="RootNodes"/>) and all subtrees (though, the internal structure is not recognizable from this collection)
        /// </summary>
        public ICollection<HierarchyNode<TKey, TValue>> Nodes => _nodes.Values;
        /// <summary>
        /// Shortcut to all root nodes of the tree.
        /// </summary>
        public ICollection<HierarchyNode<TKey, TValue>> RootNodes => _rootNodes.Values;

        /// <summary>
        /// Gets an enumerable containing all upstream-ancestors-keys of a node identified by its key. Ordered by closer ancestors in front of farther ancestors.
        /// </summary>
        /// <param name="key">Key of the base node.</param>
        /// <returns></returns>
        public IEnumerable<TKey> GetAncestorKeys(TKey key)
        {
            // Unknown keys give an empty sequence rather than throwing, so callers cannot tell a
            // missing node from a root node.
            if (!_nodes.TryGetValue(key, out var nodeValue))
            {
                return Enumerable.Empty<TKey>();
            }

            // Materialized with ToList so the parent chain is walked once, at call time, rather
            // than lazily while other threads re-link nodes.
            return IterateAncestorKeys().ToList();

            IEnumerable<TKey> IterateAncestorKeys()
            {
                var ancestor = nodeValue.Parent;
                while (ancestor != null)
                {
                    yield return ancestor.Key;
                    ancestor = ancestor.Parent;
                }
            }
        }

        /// <summary>
        /// Gets an enumerable containing all upstream-ancestors-values of a node identified by its key. Ordered by closer ancestors in front of farther ancestors.
        /// </summary>
        /// <param name="key">Key of the base node.</param>
        /// <returns></returns>
        public IEnumerable<TValue> GetAncestors(TKey key)
        {
            if (!_nodes.TryGetValue(key, out var nodeValue))
            {
                return Enumerable.Empty<TValue>();
            }

            // Materialized immediately, like GetAncestorKeys, so the result is a snapshot of the
            // chain at call time.
            return IterateAncestors().ToList();

            IEnumerable<TValue> IterateAncestors()
            {
                var ancestor = nodeValue.Parent;
                while (ancestor != null)
                {
                    yield return ancestor.Value;
                    ancestor = ancestor.Parent;
                }
            }
        }

        /// <summary>
        /// Gets all direct children of the node addressed by its <paramref name="key"/>.
        /// </summary>
        /// <param name="key">Address of the base-node.</param>
        /// <remarks>
        /// Direct children are only the directly subordinated children, and does not count any further downstream-levels. Those can be read by using <see cref="GetDescendants(TKey)"/>.
        /// </remarks>
        /// <returns></returns>
        public IEnumerable<TValue> GetChildren(TKey key)
        {
            if (!_nodes.TryGetValue(key, out var node))
            {
                return Enumerable.Empty<TValue>();
            }

            // Copies the child values into a list so callers do not enumerate the live concurrent
            // dictionary.
            return node.Children.Values.Select(c => c.Value).ToList();
        }

        /// <summary>
        /// Gets all descendants (or less, if <paramref name="depth"/> is limited).
        /// </summary>
        /// <param name="key">Address of the base-node.</param>
        /// <param name="depth">if set, specifies a maximum amount of level downstream from the node. Default is unlimited (<see cref="int.MaxValue"/>).</param>
        /// <returns></returns>
        public IEnumerable<TValue> GetDescendants(TKey key, int depth)
        {
            // BFS is lazy; ToList forces the walk to finish before returning, so callers get a
            // snapshot.
            return BFS(key, depth).ToList();
        }

        /// <summary>
        /// Gets all descendants (or less, if <paramref name="depth"/> is limited).
        /// </summary>
        /// <param name="key">Address of the base-node.</param>
        /// <remarks>
        /// This function has no depth-limitation and will therefore iterate through the full tree.
        /// </remarks>
        /// <returns></returns>
        public IEnumerable<TValue> GetDescendants(TKey key)
        {
            return GetDescendants(key, int.MaxValue);
        }

        /// <summary>
        /// Gets the direct parent-value of the node addressed by its key. In case the node is a root-node (=> has no parent at all), default(<see cref="TValue"/>) is returned.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public TValue GetParent(TKey key)
        {
            // A missing key and a root node both yield default, so the two cases are
            // indistinguishable to the caller.
            if (!_nodes.TryGetValue(key, out var node))
            {
                return default;
            }

            if (node.Parent == null)
            {
                return default;
            }

            return node.Parent.Value;
        }


        /// <summary>
        /// Inserts a new node into the tree.
        /// </summary>
        /// <param name="parentKey">Inserts the node as a direct child of the node addressed by this key.</param>
        /// <param name="key">Key of the new node.</param>
        /// <param name="value">Actual value of the new node.</param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException"/>
        public TValue InsertOrUpdate(TKey parentKey, TKey key, TValue value)
        {
            // The parent must already exist; unlike the root overload, an existing key is replaced
            // here rather than rejected.
            if (!this._nodes.TryGetValue(parentKey, out var parent))
            {
                throw new KeyNotFoundException(string.Format(KeyNotFoundExceptionMessage, parentKey));
            }

            var node = new HierarchyNode<TKey, TValue>(key, value);
            // A node already stored under this key is replaced: it is detached from its old
            // parent's or the root set's children, and its own children move to the new instance.
            if (this._nodes.TryGetValue(key, out var existing))
            {
                if (existing.Parent == null)
                {
                    _rootNodes.TryRemove(key);
                }
                else
                {
                    existing.Parent.Children.TryRemove(key);
                }

                foreach (var child in existing.Children.Values)
                {
                    child.Parent = node;
                    node.Children.AddOrUpdate(child.Key, (_) => child, (_, __) => child);
                }
            }
            parent.Children.AddOrUpdate(key, (_) => node, (_, __) => node);
            node.Parent = parent;
            // The tree-wide index is written last, so the node only becomes findable by key once
            // it is already linked under its parent.
            this._nodes.AddOrUpdate(key, (_) => node, (_, __) => node);

            return node.Value;
        }

        /// <summary>
        /// Inserts a new root node into the tree.
        /// </summary>
        /// <param name="key">Key of the new node.</param>
        /// <param name="value">Actual value of the new node.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"/>
        public TValue InsertOrUpdate(TKey key, TValue value)
        {
            // Keys must be unique across the whole tree, so a root cannot reuse any existing key,
            // root or child.
            if (this._nodes.ContainsKey(key))
            {
                throw new ArgumentException(string.Format(DuplicateKeyExceptionMessage, key));
            }

            var node = new HierarchyNode<TKey, TValue>(key, value);
            this._nodes.AddOrUpdate(key, (_) => node, (_, __) => node);
            this._rootNodes.AddOrUpdate(key, (_) => node, (_, __) => node);

            return node.Value;
        }

        /// <summary>
        /// Re-parents the node under parentKey and silently does nothing if either key is unknown.
        /// Only the case where the target is a direct child is handled specially: the two nodes
        /// swap places. Moving a node beneath a deeper descendant is rejected.
        /// </summary>
        public void Move(TKey key, TKey parentKey)
        {
            if (!this._nodes.TryGetValue(key, out var node))
            {
                return;
            }

            if (!this._nodes.TryGetValue(parentKey, out var parentNode))
            {
                return;
            }

            // A node cannot be its own parent.
            if (node == parentNode)
            {
                throw new InvalidOperationException();
            }

            // Nor can it hang below one of its deeper descendants.
            for (var ancestor = parentNode.Parent?.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor == node)
                {
                    throw new InvalidOperationException();
                }
            }

            // Normal case: detach the node from wherever it sits now, either the root set or its
            // parent's children.
            if (node != parentNode.Parent)
            {
                if (node.Parent == null)
                {
                    _rootNodes.TryRemove(node.Key);
                }
                else
                {
                    node.Parent.Children.TryRemove(node.Key);
                }
            }
            else
            {
                // Target is a direct child of the node. The child takes over the node's slot
                // first, then the node is hung below it, so no parent loop forms.
                if (node.Parent == null)
                {
                    _rootNodes.TryRemove(node.Key);
                    _rootNodes.AddOrUpdate(parentNode.Key, (_) => parentNode, (_, __) => parentNode);
                }
                else
                {
                    node.Parent.Children.TryRemove(node.Key);
                    node.Parent.Children.AddOrUpdate(parentNode.Key, (_) => parentNode, (_, __) => parentNode);
                }

                parentNode.Parent = node.Parent;
                // Without this, the node and the former child would list each other as children.
                node.Children.TryRemove(parentNode.Key);
            }

            // Shared final step for both branches: link the node to its new parent in both
            // directions.
            node.Parent = parentNode;
            node.Parent.Children.AddOrUpdate(node.Key, (_) => node, (_, __) => node);
        }

        /// <summary>
        /// Gets the value of a node by its key.
        /// </summary>
        /// <param name="key">Key of the node.</param>
        /// <param name="value">
        /// In case the node has been found, its value and <c>true</c> is returned. In any other case, default(<see cref="TValue"/>) and <c>false</c>.
        /// </param>
        /// <returns>
        /// <c>true</c>, if the node could be found, otherwise <c>false</c>.
        /// </returns>
        public bool TryGetValue(TKey key, out TValue value)
        {
            if (this._nodes.TryGetValue(key, out var node))
            {
                value = node.Value;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Tries to remove a single node by its key. If children (=> subordinated child-nodes) are available for that node,
        /// they are root-nodes until they are also removed.
        /// </summary>
        /// <param name="key">Key of the node which shall be removed.</param>
        /// <param name="removedNode">Node which are removed from this tree. Note that only a reference is passed back. Be aware that the node-instance is still existent
        /// and might be meaningfull due to thread-safety reasons.</param>
        /// <returns>
        /// <c>true</c>, if a node with the given key could be found, otherwise <c>false</c>.
        /// </returns>
        public bool TryRemove(TKey key, out HierarchyNode<TKey, TValue> removedNode)
        {
            // Removing from the index first lets only one of several concurrent callers win for
            // the same key.
            if (!this._nodes.TryRemove(key, out removedNode))
            {
                return false;
            }

            if (removedNode.Parent == null)
            {
                _rootNodes.TryRemove(key);
            }
            else
            {
                removedNode.Parent.Children.TryRemove(key);
            }

            // Orphaned children are promoted to roots instead of being deleted, so their subtrees
            // remain reachable.
            foreach (var childNode in removedNode.Children.Values)
            {
                // The children still sit in the removed node's Children dictionary; only their
                // parent link is cleared.
                childNode.Parent = null;
                _rootNodes.AddOrUpdate(childNode.Key, (_) => childNode, (_, __) => childNode);
            }

            this._nodes.TryRemove(key);
            return true;
        }

        /// <summary>
        /// Turns a child into a root and does nothing for unknown keys or nodes that are already
        /// roots.
        /// </summary>
        public void UnsetParent(TKey key)
        {
            if (!_nodes.TryGetValue(key, out var node))
            {
                return;
            }

            if (node.Parent == null)
            {
                return;
            }
           
            // The node is detached from its parent before becoming a root, so it is never listed
            // in both places.
            node.Parent.Children.TryRemove(key);
            node.Parent = null;
            _rootNodes.AddOrUpdate(node.Key, (_) => node, (_, __) => node);
        }

        /// <summary>
        /// Gets all descendants (on all sub-levels) of a given node identified by it's key.
        /// </summary>
        /// <param name="key">Base-node key. All descendants in the returned enumerable are subordinated to that key.</param>
        /// <param name="maxDepth">Maximum depth of descendants level.</param>
        /// <remarks>
        /// Direct children are also part of the returned enumerable. Further levels are appended on the tail of the enumerable.
        /// </remarks>
        private IEnumerable<TValue> BFS(TKey key, int maxDepth)
        {
            // Breadth-first walk over the children only; the base node itself is never yielded.
            if (!_nodes.TryGetValue(key, out var node))
            {
                yield break;
            }

            // Direct children start at depth 0, so a maxDepth of 1 returns only the children, and
            // a maxDepth of 0 or less returns nothing.
            var queue = new Queue<(int depth, HierarchyNode<TKey, TValue> node)>(node.Children.Values.Select(x => (0, x)));
            while (queue.Count > 0)
            {
                var (depth, n) = queue.Dequeue();
                // Nodes are dequeued in non-decreasing depth order, so the first one at maxDepth
                // means every later one is deeper too.
                if (depth == maxDepth)
                {
                    break;
                }

                foreach (var child in n.Children.Values)
                {
                    queue.Enqueue((depth + 1, child));
                }

                yield return n.Value;
            }
        }
    }
}
