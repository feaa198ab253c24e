/*
 * Wraps a private MemoryCache in which each entry has its own sliding expiration, storing every
 * value alongside the policy it was stored under. Reads and writes go through UpdateCache, which
 * checks the cache once without a lock and again under `_sync` before calling the value factory.
 * For GetOrAdd, this means threads that miss the same key together get the first thread's value
 * rather than each calling the factory. Clear replaces the MemoryCache, and Dispose releases it
 * and sets the field to null.
 */
using System;
using System.Runtime.Caching;

namespace Evvitor.Base.Framework.Services.ContextService
{
    public class AppCache : IDisposable
    {
        #region Fields
        private readonly TimeSpan _defaultSlidingExpiration;
        private readonly object _sync;

        private MemoryCache _cache;
        private bool _disposedValue;
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Entries created through the single-argument GetOrAdd expire after 10 seconds without
        /// access.
        /// </summary>
        public AppCache() : this(new TimeSpan(hours: 0, minutes: 0, seconds: 10))
        {
        }

        public AppCache(TimeSpan defaultSlidingExpiration)
        {
            _defaultSlidingExpiration = defaultSlidingExpiration;
            _sync = new object();

            _cache = CreateCache();
        }
        ~AppCache()
        {
            Dispose(disposing: false);
        }
        #endregion Constructors

        #region Private Methods
        private MemoryCache CreateCache()
        {
            // The GUID keeps each instance's cache name distinct, and Clear gets a fresh name too.
            return new MemoryCache(string.Format("{0}_{1}", "AppCache", Guid.NewGuid()));
        }

        /// <summary>
        /// Returns null on a miss. On a hit it re-stores the entry, which restarts its sliding
        /// window, optionally replacing the value with the factory's result.
        /// </summary>
        private AppCacheData CheckCache(string key, Func<string, object> valueFactory, TimeSpan slidingExpiration, bool alwaysUpdateValue)
        {

            if (_cache.Get(key) is AppCacheData cachedData)
            {
                // The stored policy is reused only when the requested window matches. For example,
                // a 10-second entry read with 30 seconds gets a new 30-second policy.
                var policy = cachedData.Policy.SlidingExpiration == slidingExpiration ?
                    cachedData.Policy :
                    new CacheItemPolicy
                    {
                        SlidingExpiration = slidingExpiration,
                    };

                if (alwaysUpdateValue)
                {
                    cachedData = new AppCacheData(valueFactory(key), policy);
                }

                _cache.Set(key, cachedData, policy);

                return cachedData;
            }

            return null;
        }

        private (object Value, bool FetchedFromCache) UpdateCache(string key, Func<string, object> valueFactory, TimeSpan slidingExpiration, bool alwaysUpdateValue = false)
        {
            if (CheckCache(key, valueFactory, slidingExpiration, alwaysUpdateValue) is AppCacheData cachedData)
            {
                return (cachedData.Value, true);
            }
            lock (_sync)
            {
                // A second check is needed because another thread may have added the key between
                // the unlocked check and acquiring the lock.
                if (CheckCache(key, valueFactory, slidingExpiration, alwaysUpdateValue) is AppCacheData _cachedData)
                {
                    return (_cachedData.Value, true);
                }
                var policy = new CacheItemPolicy
                {
                    SlidingExpiration = slidingExpiration,
                };
                var appCacheData = new AppCacheData(valueFactory(key), policy);

                _cache.Set(key, appCacheData, policy);

                // False tells the caller that the value came from the factory, not from the cache.
                return (appCacheData.Value, false);
            }
        }
        #endregion Private Methods

        #region Public Methods
        public bool AddOrUpdate(string key, object value, TimeSpan slidingExpiration)
        {
            var (Value, FetchedFromCache) = UpdateCache(key, _ => value, slidingExpiration, true);
            // Compares by reference, and both the hit and miss paths store and return the same
            // `value` object passed in.
            return Value == value;
        }

        public void Clear()
        {
            // Locking keeps the swap from interleaving with the locked add in UpdateCache.
            lock (_sync)
            {
                _cache?.Dispose();
                _cache = CreateCache();
            }
        }

        public bool ContainsKey(string key)
        {
            return _cache.Contains(key);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public object GetOrAdd(string key, Func<string, object> valueFactory)
        {
            return GetOrAdd(key, valueFactory, _defaultSlidingExpiration);
        }

        public object GetOrAdd(string key, Func<string, object> valueFactory, TimeSpan slidingExpiration)
        {

            var (Value, FetchedFromCache) = UpdateCache(key, valueFactory, slidingExpiration);
            return Value;
        }

        public bool TryGetValue(string key, out object value)
        {
            value = null;
            var cachedData = _cache.Get(key) as AppCacheData;
            if (cachedData == null)
            {
                return false;
            }

            // Re-setting with the stored policy renews the sliding window on every successful
            // read.
            _cache.Set(key, cachedData, cachedData.Policy);
            value = cachedData.Value;

            return true;
        }

        public bool TryRemove(string key, out object value)
        {
            value = (_cache.Remove(key) as AppCacheData)?.Value;
            // An entry holding null is removed but still reports false.
            return value != null;
        }

        /// <summary>
        /// On the finalizer path (disposing false), the cache is not disposed and the field is only
        /// cleared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _cache?.Dispose();
                }

                _cache = null;
                _disposedValue = true;
            }
        }
        #endregion Public Methods

        internal class AppCacheData
        {
            public AppCacheData(object value, CacheItemPolicy policy)
            {
                Value = value;
                Policy = policy;
            }
            public CacheItemPolicy Policy { get; private set; }

            public object Value { get; private set; }
        }
    }
}
