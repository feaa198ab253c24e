// Stands in for ConfigurationBuilderCachePart and ConfigurationBuilderCacheHandlePart of CacheManager.Core: the
// builder steps the code calls (WithSystemRuntimeCacheHandle, WithExpiration).
using System;

namespace CacheManager.Core
{
    public class ConfigurationBuilderCachePart
    {
        internal ExpirationMode ExpirationMode { get; set; } = ExpirationMode.None;

        internal TimeSpan ExpirationTimeout { get; set; }

        /// <summary>
        /// Here every handle shares one expiration, the last WithExpiration winning; CacheManager
        /// gives each handle its own.
        /// </summary>
        public ConfigurationBuilderCacheHandlePart WithSystemRuntimeCacheHandle() => new ConfigurationBuilderCacheHandlePart(this);
    }

    public class ConfigurationBuilderCacheHandlePart
    {
        private readonly ConfigurationBuilderCachePart _parent;

        internal ConfigurationBuilderCacheHandlePart(ConfigurationBuilderCachePart parent)
        {
            _parent = parent;
        }

        public ConfigurationBuilderCacheHandlePart WithExpiration(ExpirationMode mode, TimeSpan timeout)
        {
            _parent.ExpirationMode = mode;
            _parent.ExpirationTimeout = timeout;
            return this;
        }
    }
}
