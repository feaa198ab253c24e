/*
 * Bounds a concurrent dictionary by insertion order. Each newly added key is queued, and Set
 * evicts the oldest queued keys before it inserts. Get does not change the order, and updating an
 * existing key keeps its first place in the queue.
 */
namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    public class FifoCache<TKey, TValue> : CacheBase<TKey, TValue>
        where TValue : class
    {
        private readonly ConcurrentDictionary<TKey, TValue> _cacheDictionary;

        private readonly int _cacheSize;

        private ConcurrentQueue<TKey> _fifoQueue;

        public FifoCache(int cacheSize, string contextId, int logInterval)
            : base(contextId, logInterval)
        {
            this._cacheSize = cacheSize;
            // The initial capacity matches cacheSize.
            this._cacheDictionary = new ConcurrentDictionary<TKey, TValue>(10, cacheSize);
            this._fifoQueue = new ConcurrentQueue<TKey>();
            this.IsLoaded = true;
        }

        public override bool IsLoaded { get; }

        public override void Clear()
        {
            this._cacheDictionary.Clear();
            // The queue is replaced by a new one rather than drained.
            this._fifoQueue = new ConcurrentQueue<TKey>();
        }

        public override int Count()
        {
            return this._cacheDictionary.Count;
        }

        public override TValue Get(TKey key)
        {
            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            return this._cacheDictionary.TryGetValue(key, out TValue value) ? value : null;
        }

        public override IEnumerable<TKey> GetAllKeys()
        {
            // ConcurrentDictionary's Keys and Values return copies taken at the call, not live
            // views.
            return this._cacheDictionary.Keys;
        }

        public override IEnumerable<TValue> GetAllValues()
        {
            return this._cacheDictionary.Values;
        }

        public override TValue Set(TKey key, TValue value)
        {
            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Eviction runs before the insert and only while Count exceeds _cacheSize. With size 2
            // and 2 entries, nothing is evicted and a new key makes 3. The next new key first
            // trims the count back to 2, then adds one.
            while (this._cacheDictionary.Count > this._cacheSize && this._fifoQueue.TryDequeue(out TKey oldestKey))
            {
                _ = this._cacheDictionary.TryRemove(oldestKey, out TValue _);
            }

            TValue oldValue = null;

            // Only the add factory enqueues the key. An update therefore returns the replaced
            // value and keeps the key's queue position, while oldValue stays null for a new key.
            _ = this._cacheDictionary.AddOrUpdate(key, k =>
            {
                this._fifoQueue.Enqueue(key);
                return value;
            }, (k, ov) =>
            {
                oldValue = ov;
                return value;
            });

            return oldValue;
        }

        public override TValue Unset(TKey key)
        {
            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            // The key is also taken out of the queue, so a later Set queues it afresh.
            _ = this._cacheDictionary.TryRemove(key, out TValue oldValue);
            // Filtering copies the whole queue, so each Unset takes time linear in the number of
            // queued keys.
            this._fifoQueue = new ConcurrentQueue<TKey>(this._fifoQueue.Where(k => !EqualityComparer<TKey>.Default.Equals(k, key)));
            return oldValue;
        }
    }
}
