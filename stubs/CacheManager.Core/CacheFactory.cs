// Stands in for CacheFactory of CacheManager.Core (served by no registry): builds a cache manager from the
// settings the code gives (a System.Runtime.Caching handle and its expiration).
using System;

namespace CacheManager.Core
{
    public static class CacheFactory
    {
        public static ICacheManager<TCacheValue> Build<TCacheValue>(string cacheName, Action<ConfigurationBuilderCachePart> settings)
        {
            var part = new ConfigurationBuilderCachePart();
            settings?.Invoke(part);
            return new BaseCacheManager<TCacheValue>(cacheName, part);
        }
    }
}
