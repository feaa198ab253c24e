/*
 * Satisfies the cache contract without storing anything: reads miss, counts and enumerations are
 * empty, and writes report no earlier value.
 */
namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// A cache that keeps nothing: every value is read from the storage again.
    /// </summary>
    public class NullCache<TKey, TValue> : CacheBase<TKey, TValue>
        where TValue : class
    {
        public NullCache(string contextId, int logInterval)
            : base(contextId, logInterval)
        {
            // Reported as loaded at once, since there is nothing to fill.
            this.IsLoaded = true;
        }

        public override bool IsLoaded { get; }

        public override void Clear()
        {
        }

        public override int Count()
        {
            return 0;
        }

        public override TValue Get(TKey key)
        {
            // Always a miss, whatever was passed to Set.
            return null;
        }

        public override IEnumerable<TKey> GetAllKeys()
        {
            return Enumerable.Empty<TKey>();
        }

        public override IEnumerable<TValue> GetAllValues()
        {
            return Enumerable.Empty<TValue>();
        }

        /// <summary>
        /// The value is dropped; null tells the caller there was no previous value, as a first Set
        /// on a real cache would.
        /// </summary>
        public override TValue Set(TKey key, TValue value)
        {
            return null;
        }

        public override TValue Unset(TKey key)
        {
            return null;
        }
    }
}
