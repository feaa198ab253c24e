/*
 * Read-only collection that knows its keys up front and loads the values only on first enumeration
 * or CopyTo. Count and Contains answer from the key set without loading. After loading, an
 * optional repairer is called for each key that had no matching loaded value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
    public class LazyResult<TKey, TValue> : ICollection<TValue>
    {
        private readonly Func<TValue, TKey> _keyGetter;
        private readonly HashSet<TKey> _keys;
        private readonly Lazy<List<TValue>> _values;

        public LazyResult(IEnumerable<TKey> keys, Func<IEnumerable<TValue>> multiLoader, Func<TValue, TKey> keyGetter,
            Action<TKey> repairer = null)
        {
            // Duplicate keys collapse here, so Count is the number of distinct keys, which can
            // differ from the number of items loaded.
            _keys = keys.ToHashSet();
            // Lazy<T> in its default mode runs this loader at most once, on first access to Value.
            _values = new Lazy<List<TValue>>(
                () =>
                {
                    var result = multiLoader().ToList();
                    // Keys are compared only when the counts differ. For example, keys {a, b, c}
                    // with a and c loaded give 2 versus 3; the copy is left holding b, and
                    // repairer(b) is called.
                    if (repairer != null && result.Count != _keys.Count)
                    {
                        // Works on a copy so that _keys, and with it Count, stays unchanged.
                        var keysCopy = new HashSet<TKey>(_keys);
                        foreach (var key in result.Select(keyGetter))
                        {
                            keysCopy.Remove(key);
                        }

                        foreach (var key in keysCopy)
                        {
                            repairer(key);
                        }
                    }

                    return result;
                });
            _keyGetter = keyGetter;
        }

        #region ICollection<TValue> Members

        public int Count => _keys.Count;

        public bool IsReadOnly => true;

        public void Add(TValue item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(TValue item)
        {
            // Matches by key alone, without loading the values.
            var key = _keyGetter(item);
            return _keys.Contains(key);
        }

        public void CopyTo(TValue[] array, int arrayIndex)
        {
            _values.Value.CopyTo(array, arrayIndex);
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            foreach (var value in _values.Value)
            {
                yield return value;
            }
        }

        public bool Remove(TValue item)
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (var value in _values.Value)
            {
                yield return value;
            }
        }

        #endregion
    }
}
