namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    /// <summary>
    /// The cache a DbCache uses, chosen by the AppSetting Evvitor.DbCache.CacheType (any case).
    /// </summary>
    public enum CacheType
    {
        /// <summary>Caches nothing.</summary>
        Null,

        /// <summary>System.Runtime.Caching with a sliding expiration (Evvitor.DbCache.ExpirationTimerInSeconds).</summary>
        Memory,

        /// <summary>Adaptive replacement cache of Evvitor.DbCache.MaxElementCount elements.</summary>
        Adaptive,

        /// <summary>Least recently used cache of Evvitor.DbCache.MaxElementCount elements, trimmed on its own thread.</summary>
        ThreadedLruCache,

        /// <summary>First in, first out cache of Evvitor.DbCache.MaxElementCount elements.</summary>
        FifoCache
    }
}
