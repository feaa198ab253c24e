/*
 * Abstract base for keyed caches of reference-type values: subclasses implement the storage, while
 * this class adds state reporting and disposal. A positive log interval creates a CacheReporter
 * that is given this cache, the system event log and the interval. Dispose clears the cache and
 * disposes that reporter, once only.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    public abstract class CacheBase<TKey, TValue> : IDisposable, IStateReporter where TValue : class
    {
        private readonly CacheReporter _cacheReporter = null;
        private readonly string _contextId;

        private bool _disposed = false;
        private int _maxCount;

        public abstract bool IsLoaded { get; }

        public abstract void Clear();

        public abstract int Count();

        public abstract TValue Get(TKey key);

        public abstract IEnumerable<TKey> GetAllKeys();

        public abstract IEnumerable<TValue> GetAllValues();

        public abstract TValue Set(TKey key, TValue value);

        public abstract TValue Unset(TKey key);

        protected CacheBase(string contextId, int logInterval)
        {
            // A zero or negative interval leaves _cacheReporter null, so no reporter exists and
            // Dispose skips it.
            if (logInterval > 0)
            {
                _cacheReporter = new CacheReporter(this, ExternalServices.SystemEventLog, logInterval);
            }
            _contextId = contextId;
            _maxCount = 0;
        }

        ~CacheBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual String ReportState()
        {
            var count = Count();
            // The peak only reflects counts seen when ReportState runs: counts of 5, 12 and 3
            // across three calls give a max of 12 on the third call.
            if (count > _maxCount)
            {
                _maxCount = count;
            }
            return $"Context id {_contextId}. Count of objects: {count} (max: {_maxCount}; used cache: {GetType().Name}.";
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The finalizer passes false, which skips Clear and the reporter, because those
                // managed objects may already be finalized.
                if (disposing)
                {
                    // Clean up all managed resources.
                    Clear();
                    _cacheReporter?.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
