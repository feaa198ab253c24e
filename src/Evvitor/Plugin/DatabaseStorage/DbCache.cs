/*
 * Wraps one Guid-keyed cache implementation, chosen at construction from the CacheType app
 * setting, and gives the storage layer add, lookup and remove operations for DbEntity values.
 * Lookups through Get, TryGet and Exists feed two Windows performance counters that form a miss
 * ratio, and AddOrUpdate refreshes an element-count counter. AddOrUpdate also records certain
 * entity kinds in a keep set, which the threaded LRU variant's keep predicate reads along with the
 * storage's transaction check. An optional timer forces periodic full garbage collections, and
 * Dispose clears the keep set, disposes the cache, zeroes and removes the counter instances, and
 * stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Timers;

using Evvitor.Plugin.DatabaseStorage.CacheImplementations;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage
{
	/// <summary>
	/// Cache for saving DbEntities
	/// </summary>
	public sealed class DbCache : IDisposable
	{
		/// <summary>
		/// Source of the name passed to each cache implementation and of the tenant used in the
		/// counter instance name.
		/// </summary>
		private readonly DbStorage _storage;

		/// <summary>
		/// Keys to keep in the Cache. This is used in case the Evvitor needs to quickly reference DbEntities to perform manipulations, those entities are added to the cache
		/// as they are needed in the current session for the Evvitor.
		/// </summary>
		private readonly HashSet<Guid> _keysToKeep = new HashSet<Guid>();

		/// <summary>
		/// Holds the implementation selected in the constructor; Keys, Values and every lookup
		/// delegate to it.
		/// </summary>
		CacheBase<Guid, object> _cache;
		/// <summary>
		/// True only when both miss counters were created, so the lookups can increment them
		/// without null checks.
		/// </summary>
		bool _cacheMissesCountersInitialized;
		/// <summary>
		/// Set by managed disposal; once true, the threaded LRU keep predicate returns false for
		/// every key.
		/// </summary>
		bool _isDisposed;
		/// <summary>
		/// Stays null when the category lacks this counter or counter setup failed, so each use
		/// checks for null first.
		/// </summary>
		PerformanceCounter _numberOfCachedElementsCounter;
		PerformanceCounter _numberOfCacheMissesBaseCounter;
		PerformanceCounter _numberOfCacheMissesCounter;
		/// <summary>
		/// Null unless the GC timer setting parses to a positive number; Dispose tolerates null.
		/// </summary>
		readonly Timer _timer;

		/// <summary>
		/// Initializes a new instance of the <see cref="DbCache"/> class.
		/// </summary>
		/// <param name="storage">The storage instance.</param>
		/// <exception cref="NotSupportedException"></exception>
		public DbCache(DbStorage storage)
		{
			// CacheType
			if (!Enum.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.CacheType"], true, out CacheType cacheType))
			{
				// A missing or unparseable setting stops construction; the parse ignores case.
				throw new NotSupportedException("Unsupported cache type: " + ConfigurationManager.AppSettings["Evvitor.DbCache.CacheType"]);
			}

			// Log interval
			if (!int.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.LogInterval"], out int logInterval))
			{
				// Used when the log interval setting is missing or not an integer; every cache
				// implementation receives it.
				logInterval = 300;
			}

			// Must be assigned before the switch because most Enable methods call
			// _storage.GetName().
			_storage = storage;
			switch (cacheType)
			{
			case CacheType.Null:
				EnableNullCache(logInterval);
				break;

			case CacheType.Memory:
				EnableMemoryCache(logInterval);
				break;

			case CacheType.Adaptive:
				EnableAdaptiveCache(storage, logInterval);
				break;

			case CacheType.ThreadedLruCache:
				// Method groups are passed rather than values, so the LRU cache queries the
				// storage's live state on each call.
				EnableThreadedLruCache(logInterval, keepInCache: storage.IsInAnyTransaction, isFillingCache: storage.IsFillingCache);
				break;

			case CacheType.FifoCache:
				EnableFifoCache(logInterval);
				break;

			default:
				// Reached when the setting is a number that matches no named member, since
				// Enum.TryParse also accepts numeric strings.
				throw new NotSupportedException($"Unsupported cache type: {cacheType}");
			}

			// Runs after the cache exists; the counter instance name reads the storage
			// configuration.
			InitializePerformanceCounters();

			// GC.Collect timer
			if (int.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.GCTimerInSeconds"], out int gcTimerInSeconds) &&
				gcTimerInSeconds > 0)
			{
				// Converts seconds to the timer's milliseconds, for example 60 becomes 60000.
				_timer = new Timer(gcTimerInSeconds * 1000);
				_timer.Elapsed += (s, e) =>
					{
						// Perform a blocking gen 2 garbage collection
						GC.Collect(2, GCCollectionMode.Forced);
						GC.WaitForPendingFinalizers();
					};

				// With AutoReset the collection repeats every interval until Dispose disposes the
				// timer.
				_timer.AutoReset = true;
				_timer.Enabled = true;
			}
		}

		/// <summary>
		/// Dispose(false) does nothing, because all cleanup is under the disposeManaged branch.
		/// </summary>
		~DbCache()
		{
			Dispose(false);
		}

		/// <summary>
		/// Gets the keys.
		/// </summary>
		public IEnumerable<Guid> Keys => _cache.GetAllKeys();

		/// <summary>
		/// Gets the values.
		/// </summary>
		public IEnumerable<DbEntity> Values => _cache.GetAllValues().OfType<DbEntity>();

		#region IDisposable Members

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing,
		/// or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// Adds or update an element in the cache
		/// </summary>
		/// <param name="key"></param>
		/// <param name="entity"></param>
		internal void AddOrUpdate(Guid key, DbEntity entity)
		{
			// The entity is stored before the keep check; the keep set only widens what the LRU
			// predicate protects.
			_cache.Set(key, entity);

			// Elements to keep in the cache
			if (entity is DbUser || entity is DbUserGroup ||
				entity.Type == "OTX_EvvitorDocumentExportTemplate" ||
				entity.Type == "MTX_ELEMENT_POSTER" ||
				entity.Type.StartsWith("OTX_UNIQUEID_") ||
				(entity.Type.StartsWith("OTX_") && entity.Type.EndsWith("_TYPE")))
			{
				// Matches users, user groups, the two listed types, the OTX_UNIQUEID_ prefix, or
				// names like "OTX_FOO_TYPE"; duplicates are ignored, and the key stays until
				// Remove or Dispose even if a later update changes its type.
				_ = _keysToKeep.Add(key);
			}

			if (_numberOfCachedElementsCounter != null)
			{
				// Recounts the whole cache on each add; Remove does not update this counter.
				_numberOfCachedElementsCounter.RawValue = _cache.Count();
			}
		}

		/// <summary>
		/// Checks if the cache contains an element
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		internal bool Exists(Guid key)
		{
			// Exists does a full lookup, so it also counts toward the miss ratio, and a null
			// stored value counts as absent.
			var found = null != _cache.Get(key);
			if (_cacheMissesCountersInitialized)
			{
				// The base counts every lookup and the miss counter counts failures; as a
				// RawFraction, 3 misses out of 12 lookups shows 25%.
				_numberOfCacheMissesBaseCounter.Increment();
				if (!found)
				{
					_numberOfCacheMissesCounter.Increment();
				}
			}
			return found;
		}

		/// <summary>
		/// Get an element from the cache
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		internal DbEntity Get(Guid key)
		{
			// A stored object that is not a DbEntity reads as null and is counted as a miss.
			var result = _cache.Get(key) as DbEntity;
			if (_cacheMissesCountersInitialized)
			{
				_numberOfCacheMissesBaseCounter.Increment();
				if (result == null)
				{
					_numberOfCacheMissesCounter.Increment();
				}
			}

			return result;
		}

		/// <summary>
		/// Removes an element from the cache
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		internal DbEntity Remove(Guid key)
		{
			// The key leaves the keep set before removal, so re-adding it pins it only if its type
			// qualifies again.
			_ = _keysToKeep.Remove(key);
			return _cache.Unset(key) as DbEntity;
		}
		/// <summary>
		/// Same lookup and counting as Get, returning success as a bool instead of relying on a
		/// null check.
		/// </summary>
		internal bool TryGet(Guid key, out DbEntity entity)
		{
			entity = _cache.Get(key) as DbEntity;
			if (_cacheMissesCountersInitialized)
			{
				_numberOfCacheMissesBaseCounter.Increment();
				if (entity == null)
				{
					_numberOfCacheMissesCounter.Increment();
				}
			}

			return entity != null;
		}

		void Dispose(bool disposeManaged)
		{
			if (disposeManaged)
			{
				// Set before cleanup, so the LRU predicate stops pinning keys even if a later step
				// throws.
				_isDisposed = true;
				// An exception in any step is swallowed and skips the steps after it.
				try
				{
					_keysToKeep.Clear();
					_cache.Dispose();
					if (_numberOfCachedElementsCounter != null)
					{
						// Zeroed before the instance is removed, so monitors read zero rather than
						// a stale value.
						_numberOfCachedElementsCounter.RawValue = 0;
						_numberOfCachedElementsCounter.RemoveInstance();
						_numberOfCachedElementsCounter.Dispose();
					}
					if (_numberOfCacheMissesBaseCounter != null)
					{
						_numberOfCacheMissesBaseCounter.RawValue = 0;
						_numberOfCacheMissesBaseCounter.RemoveInstance();
						_numberOfCacheMissesBaseCounter.Dispose();
					}
					if (_numberOfCacheMissesCounter != null)
					{
						_numberOfCacheMissesCounter.RawValue = 0;
						_numberOfCacheMissesCounter.RemoveInstance();
						_numberOfCacheMissesCounter.Dispose();
					}

					_timer?.Dispose();
				}
				catch
				{
				}
			}
		}

		#region Configuration

		void EnableAdaptiveCache(DbStorage storage, int logInterval)
		{
			// Defaults to 10000 elements when the setting is missing or not an integer; the Fifo
			// and LRU setups use the same rule.
			if (!int.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.MaxElementCount"], out int maxElementCount))
			{
				maxElementCount = 10000;
			}

			// Uses the storage parameter, which is the same instance the constructor has already
			// stored in _storage.
			_cache = new AdaptiveReplacementCache<Guid, object>(maxElementCount, storage.GetName(), logInterval);
		}

		void EnableFifoCache(int logInterval)
		{
			if (!int.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.MaxElementCount"], out int maxElementCount))
			{
				maxElementCount = 10000;
			}

			_cache = new FifoCache<Guid, object>(maxElementCount, _storage.GetName(), logInterval);
		}

		void EnableMemoryCache(int logInterval)
		{
			if (!int.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.ExpirationTimerInSeconds"], out int cacheExpirationTimerInSeconds))
			{
				cacheExpirationTimerInSeconds = 300;
			}

			// Callback when cache item is removed
			void onCacheItemRemoved(CacheEntryRemovedArguments arguments)
			{
				// Runs when the memory cache removes an entry, keeping the count counter in step
				// with expirations.
				if (_numberOfCachedElementsCounter != null)
				{
					_numberOfCachedElementsCounter.RawValue = _cache.Count();
				}
			}

			// Fully qualified because System.Runtime.Caching, which also defines a MemoryCache, is
			// imported.
			_cache = new Evvitor.Plugin.DatabaseStorage.CacheImplementations.MemoryCache(cacheExpirationTimerInSeconds,
				onCacheItemRemoved,
				_storage.GetName(),
				logInterval);
		}

		void EnableNullCache(int logInterval)
		{
			_cache = new NullCache<Guid, object>(_storage.GetName(), logInterval);
		}

		void EnableThreadedLruCache(int logInterval, Func<Guid, bool> keepInCache, Func<bool> isFillingCache)
		{
			if (!int.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.MaxElementCount"], out int maxElementCount))
			{
				maxElementCount = 10000;
			}

			// The predicate keeps a key while the cache is undisposed and the key is in the keep
			// set or keepInCache returns true; a null keepInCache counts as false.
			_cache = new ThreadedLruCache<Guid, object>(maxElementCount,
				_storage.GetName(),
				logInterval,
				key =>
					{
						// If the item is locked by an open transaction we always keep it in the Cache.
						return !_isDisposed
							&& (_keysToKeep.Contains(key) || (keepInCache?.Invoke(key) ?? false));
					},
				isFillingCache);
		}

		#endregion

		#region PerformanceCounter

		/// <summary>
		/// Initializes performance counters for monitoring cache effectiveness.
		/// </summary>
		void InitializePerformanceCounters()
		{
			try
			{
				CounterCreationDataCollection ccdc = new CounterCreationDataCollection
				{
					new CounterCreationData {
						CounterType = PerformanceCounterType.NumberOfItems64,
						CounterName = @"NumberOfCachedElements",
						CounterHelp = @"The number of cached elements"
					},
					new CounterCreationData {
						CounterType = PerformanceCounterType.RawFraction,
						CounterName = @"% of Cache misses",
						CounterHelp = @"% of total requests that are missed reads from cache"
					},
					new CounterCreationData {
						CounterType = PerformanceCounterType.RawBase,
						CounterName = @"% of Cache missesBase",
						CounterHelp = @"% of total requests that are missed reads from cache Base"
					}
				};

				// Produces names such as "storage:t1-myhost:4321", which keep each tenant and
				// process separate.
				string instanceName = $"storage:{_storage.Configuration.GetCommonProperty<string>("tenant")}-{Process.GetCurrentProcess().ProcessName}:{Process.GetCurrentProcess().Id}";
				// The category is created with all three counters only when it is missing; an
				// existing category is never altered, so each counter's presence is checked below.
				if (!PerformanceCounterCategory.Exists(@"Evvitor.DbCache"))
				{
					_ = PerformanceCounterCategory.Create(@"Evvitor.DbCache", "Performance counters for the Evvitor DbCache implementation.",
						PerformanceCounterCategoryType.MultiInstance, ccdc);
				}

				if (PerformanceCounterCategory.CounterExists("NumberOfCachedElements", @"Evvitor.DbCache"))
				{
					_numberOfCachedElementsCounter =
						new PerformanceCounter
						{
							CategoryName = @"Evvitor.DbCache",
							CounterName = "NumberOfCachedElements",
							InstanceName = instanceName,
							InstanceLifetime = PerformanceCounterInstanceLifetime.Process,
							ReadOnly = false
						};
				}
				// The miss counters are created only as a pair, because a RawFraction needs its
				// RawBase.
				if (PerformanceCounterCategory.CounterExists("% of Cache misses", @"Evvitor.DbCache") &&
					PerformanceCounterCategory.CounterExists("% of Cache missesBase", @"Evvitor.DbCache"))
				{
					_numberOfCacheMissesCounter =
						new PerformanceCounter
						{
							CategoryName = @"Evvitor.DbCache",
							CounterName = "% of Cache misses",
							InstanceName = instanceName,
							InstanceLifetime = PerformanceCounterInstanceLifetime.Process,
							ReadOnly = false
						};
					_numberOfCacheMissesBaseCounter =
						new PerformanceCounter
						{
							CategoryName = @"Evvitor.DbCache",
							CounterName = "% of Cache missesBase",
							InstanceName = instanceName,
							InstanceLifetime = PerformanceCounterInstanceLifetime.Process,
							ReadOnly = false
						};
					_cacheMissesCountersInitialized = true;
				}
			}
			catch (Exception ex)
			{
				// Any failure leaves all counters null and the miss flag false, so the cache works
				// without metrics.
				_numberOfCachedElementsCounter = null;
				_numberOfCacheMissesCounter = null;
				_numberOfCacheMissesBaseCounter = null;
				Base.Framework.FrameworkServices.Utilities.LoggingUtility.LogWarning(Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, @"Performance counters could not be initialized: {Message}", ex.Message);
			}
		}

		#endregion
	}
}
