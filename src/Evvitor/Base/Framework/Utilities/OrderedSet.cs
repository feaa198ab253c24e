/*
 * Keeps a set in first-insertion order by pairing a dictionary, which answers membership and finds
 * each item's list node directly, with a linked list that holds the order. Add, Remove and Clear
 * change both together, so the two always hold the same items; membership and Count come from the
 * dictionary, while enumeration and CopyTo walk the list.
 */
using System.Collections;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// A set that keeps its items in the order they were first added; adding an item already in
    /// the set changes neither the set nor the order.
    /// </summary>
    public class OrderedSet<T> : ICollection<T>, IReadOnlyCollection<T>
    {
        /// <summary>
        /// Only this dictionary compares items, using the constructor's comparer; the list never
        /// does.
        /// </summary>
        private readonly Dictionary<T, LinkedListNode<T>> _nodes;
        private readonly LinkedList<T> _items = new LinkedList<T>();

        public OrderedSet()
            : this(EqualityComparer<T>.Default)
        {
        }

        public OrderedSet(IEqualityComparer<T> comparer)
        {
            _nodes = new Dictionary<T, LinkedListNode<T>>(comparer);
        }

        public OrderedSet(IEnumerable<T> items)
            : this(items, EqualityComparer<T>.Default)
        {
        }

        public OrderedSet(IEnumerable<T> items, IEqualityComparer<T> comparer)
            : this(comparer)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        public int Count => _nodes.Count;

        public bool IsReadOnly => false;

        public bool Add(T item)
        {
            if (_nodes.ContainsKey(item))
            {
                return false;
            }

            // A removed item that is added again goes to the end: from a, b, c, removing a and
            // then adding it gives b, c, a.
            _nodes.Add(item, _items.AddLast(item));
            return true;
        }

        void ICollection<T>.Add(T item)
        {
            // Drops the result, since ICollection's Add returns nothing.
            Add(item);
        }

        public bool Remove(T item)
        {
            if (!_nodes.TryGetValue(item, out var node))
            {
                return false;
            }

            _nodes.Remove(item);
            // Removing by node avoids searching the list.
            _items.Remove(node);
            return true;
        }

        public void Clear()
        {
            _nodes.Clear();
            _items.Clear();
        }

        public bool Contains(T item)
        {
            return _nodes.ContainsKey(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
