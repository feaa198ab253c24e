/*
 * Keeps a cache, reached through ICaredCache, within its capacity from a background task, evicting
 * keys in an approximate least-recently-used order. NoteHit records hits as numbered entries in a
 * queue, while a dictionary keeps only each key's newest number, so a key's older queue entries
 * become stale and are skipped during eviction. Every 100 ms the task evicts from the head of the
 * queue while the cache is at or above its target (unless it is still filling) or at its maximum.
 * It then tunes how many repeat hits get sampled. Dispose cancels the task and waits for it before
 * releasing state.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    class ThreadedLruCacheCaregiver<TKey> : IDisposable
    {
        /// <summary>
        /// Used only to guard the counter reset in LoopedIncrementInterlocked.
        /// </summary>
        object _lockObject = new object();
        const int _averageHitCountTarget = 10;
        const long MaxProblematicIndexNumber = long.MaxValue / 2;
        /// <summary>
        /// Newest insert number per key; a queue entry is live only while its number equals the
        /// value stored here.
        /// </summary>
        ConcurrentDictionary<TKey, long> _notificationIndexes = new ConcurrentDictionary<TKey, long>();
        /// <summary>
        /// Every recorded hit in order, oldest at the head; a key can appear many times, but only
        /// its newest entry is live.
        /// </summary>
        ConcurrentQueue<(TKey Key, long Insert)> _notificationQueue = new ConcurrentQueue<(TKey, long)>();
        ICaredCache<TKey> _cache;
        CancellationTokenSource _cancelTokenSource;
        readonly int _maxCapacity;
        StatisticsHelper _statisticHelper = new StatisticsHelper();
        int _capacityTarget;
        Task _caringTask;
        long _hitNotificationCounter;
        Func<TKey, bool> _keepInCache;
        /// <summary>
        /// Only every _hitModulo-th rehit is recorded; UpdateHitModulo raises or lowers it and
        /// keeps it at 1 or more.
        /// </summary>
        int _hitModulo = 1;
        readonly Func<bool> _isFillingCache;
        long _insertCount;
        bool _disposed;
        /// <summary>
        /// Set by EvictOneValueAndUpdateStatistic so TakeCareTurn can stop when a pass found
        /// nothing to evict.
        /// </summary>
        bool _evicted;

        public ThreadedLruCacheCaregiver(ICaredCache<TKey> cache, int maxCapacity, int capacityTarget, Func<TKey, bool> keepInCache, Func<bool> isFillingCache)
        {
            _maxCapacity = maxCapacity;
            _capacityTarget = capacityTarget;
            _cache = cache;
            _cancelTokenSource = new CancellationTokenSource();
            _caringTask = StartTakeCarePeriodically(TimeSpan.FromMilliseconds(100d), _cancelTokenSource.Token);
            _keepInCache = keepInCache;
            _isFillingCache = isFillingCache;
        }

        ~ThreadedLruCacheCaregiver()
        {
            Dispose(false);
        }

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region methods
        internal void NoteHit(TKey key, bool isRehit)
        {
            // First hits are always recorded, but rehits pass only when the shared counter is a
            // multiple of the modulo; with modulo 3, only every third rehit across all keys is
            // queued.
            if (isRehit && (LoopedIncrementInterlocked(ref _hitNotificationCounter) % Math.Max(_hitModulo, 1)) != 0) return;
            var insert = LoopedIncrementInterlocked(ref _insertCount);
            _notificationQueue.Enqueue((key, insert));
            // Overwriting the key's number turns its earlier queue entries stale.
            _notificationIndexes.AddOrUpdate(key, insert, (TKey _, long __) => insert);
        }

        internal string ReportState() => $"hitModulo: {_hitModulo}; Queue: {_notificationQueue.Count}; Indexer: {_notificationIndexes.Count}.";
        #endregion
        #region protected
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    // Cancel the task and wait for it to finally finish before disposing of the cancellation token source.
                    _cancelTokenSource.Cancel();
                    // Waits with no timeout, because the token source must not be disposed while
                    // the task still uses its token.
                    _caringTask.Wait(-1);
                    _cancelTokenSource.Dispose();
                }
                // If disposing is false, only the following code is executed.
                _lockObject = null;
                _cache = null;
                _cancelTokenSource = null;
                _keepInCache = null;
                _capacityTarget = default;
                _caringTask = null;
                _notificationIndexes = null;
                _notificationQueue = null;
                _statisticHelper = null;
            }
        }
        #endregion
        #region private

        void EvictOneValueAndUpdateStatistic()
        {
            (TKey Key, long Insert) entry;
            _evicted = false;
            // Caps the loop at the queue length seen on entry, so re-enqueued kept keys cannot
            // make it spin forever; when the cap runs out nothing is evicted and _evicted stays
            // false.
            var remaining = _notificationQueue.Count;
            while (true)
            {
                if (remaining-- <= 0 || !_notificationQueue.TryDequeue(out entry)) return;
                // Kept keys go back to the tail of the queue; the loop gives up after one pass
                // over the queue.
                if (_keepInCache?.Invoke(entry.Key) == true)
                {
                    _notificationQueue.Enqueue(entry);
                    continue;
                }
                // Stale entries, whose key was hit again later, are dropped here; the first live
                // entry ends the search.
                if (_notificationIndexes.TryGetValue(entry.Key, out long value) && value == entry.Insert) break;
            }
            _cache.Evict(entry.Key);
            _evicted = true;
            _notificationIndexes.TryRemove(entry.Key, out long lastValue);
            // If a concurrent NoteHit stored a newer number between the check and the removal,
            // that number is put back so the key's newer queue entry stays live.
            if (lastValue != entry.Insert) _notificationIndexes.TryAdd(entry.Key, lastValue);
        }

        /// <summary>
        /// Returns the incremented value. Once the counter passes long.MaxValue / 2, it is reset to
        /// 0 under the lock, with a second check so only one thread resets it. The caller still
        /// gets the value from before the reset.
        /// </summary>
        long LoopedIncrementInterlocked(ref long counter)
        {
            var loopedIndex = Interlocked.Increment(ref counter);
            if (counter > MaxProblematicIndexNumber)
            {
                lock (_lockObject)
                {
                    if (counter > MaxProblematicIndexNumber)
                    {
                        counter = 0;
                    }
                }
            }
            return loopedIndex;
        }

        public Task StartTakeCarePeriodically(TimeSpan interval, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    do
                    {
                        TakeCareTurn(cancellationToken);
                        // On cancellation, Wait throws an AggregateException wrapping
                        // TaskCanceledException, which the catch below swallows.
                        Task.Delay(interval, cancellationToken).Wait();
                    } while (!cancellationToken.IsCancellationRequested && !_disposed);
                }
                catch (AggregateException ae)
                {
                    // If it's a cancellation - just let it go. Otherwise, throw.
                    if (!(ae.InnerException is TaskCanceledException) && !cancellationToken.IsCancellationRequested) throw;
                }
                catch (TaskCanceledException)
                {
                    // If it's a cancellation - just let it go. Otherwise, throw.
                    if (!cancellationToken.IsCancellationRequested) throw;
                }
            });
        }

        void TakeCareTurn(CancellationToken cancellationToken)
        {
            try
            {
                // Below the maximum, eviction down to the target waits until the cache is no
                // longer filling; at or above the maximum it evicts regardless.
                while (!cancellationToken.IsCancellationRequested && ((_cache.Count() >= _capacityTarget && !_isFillingCache()) || _cache.Count() >= _maxCapacity)) // remove old values when the cache is full => SLRU
                {
                    EvictOneValueAndUpdateStatistic();
                    // Stops the loop when every queued key is kept or stale, since otherwise it
                    // would never end.
                    if (!_evicted) break;
                }
                if (!cancellationToken.IsCancellationRequested) UpdateHitModulo();
            }
            catch (Exception ex) // do not allow the thread to crash
            {
                LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);
            }
        }

        /// <summary>
        /// Compares growth since the previous turn. If the queue grew by 50 while distinct keys
        /// grew by 4, then 50 / 4 = 12, which is at least 10, so the modulo rises and fewer rehits
        /// are queued. Otherwise it falls by one.
        /// </summary>
        void UpdateHitModulo()
        {
            var notificationIndexesCount = _notificationIndexes.Count;
            var notificationQueueCount = _notificationQueue.Count;
            var indexerDifference = notificationIndexesCount - _statisticHelper.LastNotificationIndexesCount;
            var queueDifference = notificationQueueCount - _statisticHelper.LastNotificationQueueCount;
            _statisticHelper.LastNotificationIndexesCount = notificationIndexesCount;
            _statisticHelper.LastNotificationQueueCount = notificationQueueCount;
            if (indexerDifference == 0 && queueDifference == 0) return;
            // Zero key growth counts as 1, so the queue growth alone is compared with the target.
            if (indexerDifference == 0) indexerDifference = 1; // to avoid division by 0
            if (queueDifference / indexerDifference >= _averageHitCountTarget)
            {
                Interlocked.Increment(ref _hitModulo);
                return;
            }
            // Clamps back to 1, at which point every rehit is recorded again.
            if (Interlocked.Decrement(ref _hitModulo) < 1) Interlocked.Exchange(ref _hitModulo, 1);
        }
        #endregion

        /// <summary>
        /// Holds the counts from the previous UpdateHitModulo call, so each turn measures only the
        /// change since then.
        /// </summary>
        class StatisticsHelper
        {
            public int LastNotificationIndexesCount { get; set; }
            public int LastNotificationQueueCount { get; set; }
        }
    }
}
