using Evvitor.Base.Framework.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// A concurrent dictionary whose GetOrAdd can also run the value factory only once per key
    /// and decide whether a null value is kept.
    /// </summary>
    public class ThreadsafeDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        /// <summary>
        /// One lock object per key whose value is being created under lock; dropped again once
        /// the value is stored.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, object> _factoryLocks;

        public ThreadsafeDictionary()
        {
            _factoryLocks = new ConcurrentDictionary<TKey, object>();
        }

        public ThreadsafeDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
            _factoryLocks = new ConcurrentDictionary<TKey, object>(comparer);
        }

        public ThreadsafeDictionary(IEnumerable<KeyValuePair<TKey, TValue>> collection, IEqualityComparer<TKey> comparer)
            : base(collection, comparer)
        {
            _factoryLocks = new ConcurrentDictionary<TKey, object>(comparer);
        }

        /// <summary>
        /// Returns the value of key; a missing one is created by valueFactory and stored. With
        /// lockFactory, concurrent callers for the same key wait for one factory call instead of
        /// each calling it.
        /// </summary>
        public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory, bool lockFactory)
        {
            return GetOrAdd(key, valueFactory, lockFactory, false);
        }

        /// <summary>
        /// Returns the value of key; a missing one is created by valueFactory. With lockFactory,
        /// concurrent callers for the same key wait for one factory call instead of each calling
        /// it. A null from the factory is stored only with addNull; otherwise it is returned and
        /// the next call asks the factory again.
        /// </summary>
        public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory, bool lockFactory, bool addNull)
        {
            if (valueFactory == null)
            {
                throw new ParameterException(nameof(valueFactory), nameof(GetOrAdd));
            }

            if (TryGetValue(key, out var value))
            {
                return value;
            }

            if (!lockFactory)
            {
                return Create(key, valueFactory, addNull);
            }

            var keyLock = _factoryLocks.GetOrAdd(key, _ => new object());
            lock (keyLock)
            {
                try
                {
                    return TryGetValue(key, out value) ? value : Create(key, valueFactory, addNull);
                }
                finally
                {
                    _factoryLocks.TryRemove(key, out _);
                }
            }
        }

        private TValue Create(TKey key, Func<TKey, TValue> valueFactory, bool addNull)
        {
            var value = valueFactory(key);
            if (value == null && !addNull)
            {
                return value;
            }

            // A value stored meanwhile by another caller wins, as in GetOrAdd(key, value).
            return GetOrAdd(key, value);
        }
    }
}
