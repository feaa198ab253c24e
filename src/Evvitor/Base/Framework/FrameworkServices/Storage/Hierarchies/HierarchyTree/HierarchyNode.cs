/*
 * A generic tree node that holds a key, a value, a reference to its parent and a thread-safe
 * dictionary of children keyed by child key. Nothing in the class links Parent and Children to
 * each other, so whoever builds the tree has to set both sides.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies.HierarchyTree
{
    [DebuggerDisplay("{" + nameof(GetDebuggerDisplay) + "(),nq}")]
    public class HierarchyNode<TKey, TValue>
    {
        public HierarchyNode(TKey key, TValue value)
        {
            this.Key = key;
            this.Value = value;
        }

        /// <summary>
        /// Starts as an empty dictionary rather than null, so a leaf node still has Keys to
        /// enumerate in the debugger display.
        /// </summary>
        public ConcurrentDictionary<TKey, HierarchyNode<TKey, TValue>> Children { get; private set; } = new();

        /// <summary>
        /// Gets the key.
        /// </summary>
        public TKey Key { get; set; }

        /// <summary>
        /// Gets the parent tree node.
        /// </summary>
        public HierarchyNode<TKey, TValue> Parent { get; set; }

        public TValue Value { get; set; }

        [ExcludeFromCodeCoverage]
        private string GetDebuggerDisplay()
        {
            // A root node shows an empty Parent field, and children are listed by key, separated
            // by commas.
            return string.Format("Id: {0} | Parent: {1} | Children: {2}", this.Key, this.Parent != null ? this.Parent.Key.ToString() : "", string.Join(", ", this.Children.Keys));
        }
    }
}
