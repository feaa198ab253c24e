namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    /// <summary>
    /// Least recently used cache. Reads and writes only note the hit; a ThreadedLruCacheCaregiver
    /// evicts the least recently used keys on its own thread, down to nine tenths of the maximum
    /// while the storage is not filling its cache, and always once the maximum is reached. Keys
    /// that keepInCache names are never evicted.
    /// </summary>
    public class ThreadedLruCache<TKey, TValue> : CacheBase<TKey, TValue>, ICaredCache<TKey>
        where TValue : class
    {
        private readonly ConcurrentDictionary<TKey, TValue> _cacheDictionary = new ConcurrentDictionary<TKey, TValue>();

        private readonly ThreadedLruCacheCaregiver<TKey> _caregiver;

        public ThreadedLruCache(int maxElementCount, string contextId, int logInterval, Func<TKey, bool> keepInCache, Func<bool> isFillingCache)
            : base(contextId, logInterval)
        {
            this._caregiver = new ThreadedLruCacheCaregiver<TKey>(this, maxElementCount, maxElementCount - maxElementCount / 10, keepInCache, isFillingCache ?? (() => false));
            this.IsLoaded = true;
        }

        public override bool IsLoaded { get; }

        public override void Clear()
        {
            this._cacheDictionary.Clear();
        }

        public override int Count()
        {
            return this._cacheDictionary.Count;
        }

        public void Evict(TKey key)
        {
            _ = this._cacheDictionary.TryRemove(key, out TValue _);
        }

        public override TValue Get(TKey key)
        {
            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            if (!this._cacheDictionary.TryGetValue(key, out TValue value))
            {
                return null;
            }
            this._caregiver.NoteHit(key, true);
            return value;
        }

        public override IEnumerable<TKey> GetAllKeys()
        {
            return this._cacheDictionary.Keys;
        }

        public override IEnumerable<TValue> GetAllValues()
        {
            return this._cacheDictionary.Values;
        }

        public override string ReportState()
        {
            return $"{base.ReportState()} {this._caregiver.ReportState()}";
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

            TValue oldValue = null;
            _ = this._cacheDictionary.AddOrUpdate(key, value, (k, ov) =>
            {
                oldValue = ov;
                return value;
            });
            // Writing a cached key again counts as a rehit, a new key as a first hit.
            this._caregiver.NoteHit(key, oldValue != null);
            return oldValue;
        }

        public override TValue Unset(TKey key)
        {
            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            _ = this._cacheDictionary.TryRemove(key, out TValue oldValue);
            return oldValue;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._caregiver.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
