/*
 * Builds a set on a ConcurrentDictionary whose keys are the members and whose byte values are
 * ignored, so each operation inherits the dictionary's thread safety. Add and Remove report
 * whether they changed the set, which lets racing threads tell which one won.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// A set that many threads may change and read at once; enumeration sees a moment's state
    /// and never throws on concurrent changes.
    /// </summary>
    public class ConcurrentHashSet<T> : ICollection<T>, IReadOnlyCollection<T>
    {
        /// <summary>
        /// Each value is the placeholder 0; only the keys matter.
        /// </summary>
        private readonly ConcurrentDictionary<T, byte> _items;

        public ConcurrentHashSet()
        {
            _items = new ConcurrentDictionary<T, byte>();
        }

        public ConcurrentHashSet(IEqualityComparer<T> comparer)
        {
            _items = new ConcurrentDictionary<T, byte>(comparer);
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        /// <summary>
        /// TryAdd returns false for a member already present and leaves the set unchanged; a null
        /// item throws, as ConcurrentDictionary accepts no null keys.
        /// </summary>
        public bool Add(T item)
        {
            return _items.TryAdd(item, 0);
        }

        /// <summary>
        /// The interface's void Add drops the result, so adding a duplicate through ICollection is
        /// silently ignored.
        /// </summary>
        void ICollection<T>.Add(T item)
        {
            Add(item);
        }

        public bool Remove(T item)
        {
            return _items.TryRemove(item, out _);
        }

        public void Clear()
        {
            _items.Clear();
        }

        public bool Contains(T item)
        {
            return _items.ContainsKey(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.Keys.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Enumerating the dictionary directly avoids copying the keys; members added or removed
        /// meanwhile may or may not appear.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            foreach (var pair in _items)
            {
                yield return pair.Key;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
