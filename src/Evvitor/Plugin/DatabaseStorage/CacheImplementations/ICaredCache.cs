namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    /// <summary>
    /// A cache that a ThreadedLruCacheCaregiver keeps below its capacity: it counts the cached
    /// values and evicts the least recently used key it is told.
    /// </summary>
    public interface ICaredCache<TKey>
    {
        int Count();

        void Evict(TKey key);
    }
}
