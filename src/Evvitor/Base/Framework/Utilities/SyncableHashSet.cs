/*
 * Wraps a hash set and tells SynchingBase of each real change: Add and Remove call OnAdded or
 * OnRemoved only when the hash set changed, and Clear calls OnReset with the emptied set.
 */
using System.Collections;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// A set whose lookups made by CreateDictionary, CreateGroupedDictionary, CreateMultiDictionary
    /// and CreateHashSet follow every Add, Remove and Clear; adding an item already in the set
    /// changes nothing.
    /// </summary>
    public class SyncableHashSet<T> : SynchingBase<T>, ICollection<T>, IReadOnlyCollection<T>
    {
        private readonly HashSet<T> _items;

        public SyncableHashSet()
        {
            _items = new HashSet<T>();
        }

        public SyncableHashSet(IEqualityComparer<T> comparer)
        {
            _items = new HashSet<T>(comparer);
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public bool Add(T item)
        {
            // A duplicate returns false here, so it is never reported as added.
            if (!_items.Add(item))
            {
                return false;
            }

            OnAdded(item);
            return true;
        }

        void ICollection<T>.Add(T item)
        {
            Add(item);
        }

        public bool Remove(T item)
        {
            // An absent item returns false and nothing is reported.
            if (!_items.Remove(item))
            {
                return false;
            }

            OnRemoved(item);
            return true;
        }

        public void Clear()
        {
            _items.Clear();
            // OnReset receives the set after clearing, so it is handed the new, empty content
            // rather than the removed items.
            OnReset(_items);
        }

        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumeration follows the hash set's order, not the order of adding.
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
