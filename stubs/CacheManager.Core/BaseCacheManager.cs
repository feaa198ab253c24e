// Stands in for BaseCacheManager<T> of CacheManager.Core with its System.Runtime.Caching handle: the items live in
// a MemoryCache of their own with the configured sliding or absolute expiration; OnRemove is raised when an item
// goes, by Remove or by expiry.
using System;
using System.Runtime.Caching;

namespace CacheManager.Core
{
    public class BaseCacheManager<TCacheValue> : ICacheManager<TCacheValue>
    {
        private readonly MemoryCache _cache;
        private readonly ConfigurationBuilderCachePart _settings;
        private readonly object _addLock = new object();

        public BaseCacheManager(string name, ConfigurationBuilderCachePart settings)
        {
            _cache = new MemoryCache(name);
            _settings = settings;
        }

        public event EventHandler<CacheActionEventArgs> OnAdd;

        /// <summary>
        /// OnRemove is raised here for every removal MemoryCache reports, expiry included;
        /// CacheManager raises OnRemove only for Remove calls and reports expiry through
        /// OnRemoveByHandle.
        /// </summary>
        public event EventHandler<CacheActionEventArgs> OnRemove;

        public TCacheValue Get(string key) => _cache.Get(key) is TCacheValue value ? value : default(TCacheValue);

        public TCacheValue GetOrAdd(string key, Func<string, TCacheValue> valueFactory)
        {
            lock (_addLock)
            {
                if (_cache.Get(key) is TCacheValue existing)
                    return existing;
                var value = valueFactory(key);
                _cache.Set(key, value, CreatePolicy());
                OnAdd?.Invoke(this, new CacheActionEventArgs(key, null));
                return value;
            }
        }

        public bool Exists(string key) => _cache.Contains(key);

        public bool Remove(string key) => _cache.Remove(key) != null;

        public void Dispose() => _cache.Dispose();

        private CacheItemPolicy CreatePolicy()
        {
            var policy = new CacheItemPolicy
            {
                RemovedCallback = args => OnRemove?.Invoke(this, new CacheActionEventArgs(args.CacheItem.Key, null))
            };
            if (_settings.ExpirationMode == ExpirationMode.Sliding)
                policy.SlidingExpiration = _settings.ExpirationTimeout;
            else if (_settings.ExpirationMode == ExpirationMode.Absolute)
                policy.AbsoluteExpiration = DateTimeOffset.Now.Add(_settings.ExpirationTimeout);
            return policy;
        }
    }
}
