/*
 * Wraps a named System.Runtime.Caching.MemoryCache behind Guid keys, storing each key as its
 * string form and parsing it back when listing keys. Every Set applies the same sliding expiration
 * and removal callback, and disposal releases the underlying cache after the base class.
 */
namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Caching;

    /// <summary>
    /// Keeps the entities of one storage in a System.Runtime.Caching memory cache of its own; an
    /// entry leaves the cache when it was not read for the expiration time, and the callback is
    /// told of every removal.
    /// </summary>
    public class MemoryCache : CacheBase<Guid, object>
    {
        private readonly System.Runtime.Caching.MemoryCache _cache;

        private readonly CacheEntryRemovedCallback _onRemoved;

        /// <summary>
        /// Built from the constructor's seconds; zero gives TimeSpan.Zero, which the runtime cache
        /// treats as no sliding expiration.
        /// </summary>
        private readonly TimeSpan _slidingExpiration;

        public MemoryCache(int expirationTimerInSeconds, CacheEntryRemovedCallback onRemoved, string contextId, int logInterval)
            : base(contextId, logInterval)
        {
            this._slidingExpiration = TimeSpan.FromSeconds(expirationTimerInSeconds);
            this._onRemoved = onRemoved;
            // The underlying cache is named after the context id, or after this class when there
            // is none.
            this._cache = new System.Runtime.Caching.MemoryCache(contextId ?? nameof(MemoryCache));
            this.IsLoaded = true;
        }

        public override bool IsLoaded { get; }

        public override void Clear()
        {
            foreach (var key in this._cache.Select(e => e.Key).ToList())
            {
                _ = this._cache.Remove(key);
            }
        }

        public override int Count()
        {
            return (int)this._cache.GetCount();
        }

        public override object Get(Guid key)
        {
            return this._cache.Get(key.ToString());
        }

        public override IEnumerable<Guid> GetAllKeys()
        {
            // Keys come back through Guid.Parse, the reverse of the ToString used on every write.
            return this._cache.Select(e => Guid.Parse(e.Key)).ToList();
        }

        public override IEnumerable<object> GetAllValues()
        {
            return this._cache.Select(e => e.Value).ToList();
        }

        public override object Set(Guid key, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // The earlier value is read before Set replaces it, so the caller gets it back, or
            // null when the key was absent or had expired.
            var oldValue = this._cache.Get(key.ToString());
            this._cache.Set(key.ToString(), value, new CacheItemPolicy { SlidingExpiration = this._slidingExpiration, RemovedCallback = this._onRemoved });
            return oldValue;
        }

        public override object Unset(Guid key)
        {
            // Returns the removed value, or null when no entry had the key.
            return this._cache.Remove(key.ToString());
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                this._cache.Dispose();
            }
        }
    }
}
