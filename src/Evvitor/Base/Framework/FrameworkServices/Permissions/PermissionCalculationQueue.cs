/*
 * Keeps one queue object per context Id in a static map, and runs permission calculation items for
 * that context either on a background worker or on the caller's thread. Each object holds two FIFO
 * queues, and sub-task-creating items are always taken before calculating items. For asynchronous
 * work, GetInstance first disposes stale instances that are empty, then returns or creates the
 * caller's instance. TryEnqueue adds the item and starts a worker, which runs items under a fixed
 * system-user context and ends after about five idle seconds. Synchronous work runs inside a
 * suspension scope and retries with growing sleeps while that scope is invalid. Queue state is
 * guarded by a per-instance lock, and the instance map by locking the map itself.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Utilities;

	internal sealed class PermissionCalculationQueue : IDisposable
	{
		/// <summary>
		/// Chooses which of the two queues an item goes into; the SubTaskCreating queue is drained
		/// before the Calculating queue.
		/// </summary>
		internal enum PriorityCategory
		{
			SubTaskCreating,
			Calculating
		}

		private const string CALCULATION_QUEUE_WORKER_THREAD = nameof(CALCULATION_QUEUE_WORKER_THREAD);

		/// <summary>
		/// When both queues stay empty past this many seconds, EvaluateQueue clears _worker and the
		/// thread ends; the next enqueue starts a new one.
		/// </summary>
		private const int MAX_SECONDS_TO_KEEP_IDLE_WORKER_THREAD = 5;


		/// <summary>
		/// Enumeration, removal and creation of entries happen under a lock on this dictionary, so
		/// each context Id gets at most one instance.
		/// </summary>
		private static readonly ThreadsafeDictionary<string, PermissionCalculationQueue> _instanceByContextId = new ThreadsafeDictionary<string, PermissionCalculationQueue>();

		/// <summary>
		/// Per-context facet suspension maps, created on first request by
		/// GetFacetSuspensionDictionary; this class never removes them.
		/// </summary>
		private static readonly ThreadsafeDictionary<string, ThreadsafeDictionary<string, string>> _suspensionDictionaries = new ThreadsafeDictionary<string, ThreadsafeDictionary<string, string>>();


		/// <summary>
		/// Guards both queues, _worker and the disposed flag; Monitor is re-entrant, so nested
		/// methods such as StartWorkerIfNotAlreadyRunning can take it again.
		/// </summary>
		private readonly object _lockObject = new object();

		private readonly string
			_contextId;

		private readonly int
			_maxSyncRetryCount,
			_maxSyncRetrySeconds;

		private readonly ConcurrentQueue<PermissionCalculationQueueItemBase>
			_queueCalculating,
			_queueSubTaskCreating;

		private IContext
			_context;

		private bool
			_disposedValue;

		private IEventLog
			_eventLog;

		/// <summary>
		/// Null until the first enqueue, and null again after an idle exit, an abort or Dispose;
		/// GetInstance treats a null worker as a sign the instance is obsolete.
		/// </summary>
		private Thread
			_worker;


		private PermissionCalculationQueue(IContext context, string contextId, IEventLog eventLog)
		{
			_context = context;
			_contextId = contextId;
			_eventLog = eventLog;
			_disposedValue = false;

			_queueSubTaskCreating = new ConcurrentQueue<PermissionCalculationQueueItemBase>();
			_queueCalculating = new ConcurrentQueue<PermissionCalculationQueueItemBase>();
			_worker = null;
			// A missing or unparsable setting falls back to 1000 retries and 600 seconds;
			// EnqueueItem turns negative values into int.MaxValue, which acts as no limit.
			_maxSyncRetryCount = int.TryParse(ConfigurationManager.AppSettings["Evvitor.PermissionCalculation.MaxSyncRetryCount"], out var maxRetries) ? maxRetries : 1000;
			_maxSyncRetrySeconds = int.TryParse(ConfigurationManager.AppSettings["Evvitor.PermissionCalculation.MaxSyncRetrySeconds"], out var maxRetrySeconds) ? maxRetrySeconds : 600;
		}


		public PermissionCalculationQueueItemBase CurrentItem { get; private set; }

		private bool IsContextUsable
		{
			get
			{
				try
				{
					// A context that throws ObjectDisposedException while being checked counts as
					// unusable.
					return _context?.IsValid == true && _context?.IsClosed == false;
				}
				catch (ObjectDisposedException)
				{
					return false;
				}
			}
		}

		private bool IsValid
		{
			get
			{
				return
						!_disposedValue;
			}
		}

		private int? ManagedThreadId
		{
			get
			{
				lock (_lockObject)
				{
					return _worker?.ManagedThreadId;
				}
			}
		}
		
		private static void EnqueueItem(IContext context, bool runSynchronously, int maxSyncRetries, PermissionCalculationQueueItem qItem)
		{
			// Maps the default of -1 (and any other negative value) to int.MaxValue. For example,
			// maxSyncRetries -1 with the configured 1000 gives Min(int.MaxValue, 1000) = 1000
			// retries.
			int NonNegative(int value) => value >= 0 ? value : int.MaxValue;

			if (runSynchronously)
			{
				Stopwatch
					stopwatch = Stopwatch.StartNew();

				int
					retries = 0,
					remainingRetries = Math.Min(NonNegative(maxSyncRetries), NonNegative(GetInstance(context)._maxSyncRetryCount));

				TimeSpan
					maxWait = TimeSpan.FromSeconds(NonNegative(GetInstance(context)._maxSyncRetrySeconds));

				// A false result means TryRunSynchronously has already slept after an
				// invalid-scope error. Once the retries are used up it rethrows, and the exception
				// leaves this method. The time limit is checked after each failed try; when it is
				// passed, the item is stamped and never run here.
				while (!TryRunSynchronously(qItem, context, ref remainingRetries, ref retries))
				{
					LoggingUtility.LogVerbose(context.EventLog, 0, nameof(PermissionCalculationQueue) + "." + nameof(EnqueueItem) + ": Have to retry synchronous run (tries {RetryCount}, elapsed time {Elapsed})", retries, stopwatch.Elapsed);

					// Passing maxWait marks the elements, logs a warning and stops the loop.
					if (stopwatch.Elapsed > maxWait)
					{
						qItem.SetLastFailedSyncCalcTimestamp(DateTime.Now);
						LoggingUtility.LogWarning(context.EventLog, 0, "Maximum retries reached while calculating permissions synchronously, the associated elements have been marked; {0}", Resources.OpResult_CalculationInProgress);
						break;
					}
				}
			}
			else
			{
				PermissionCalculationQueue
					workUnit;

				// TryEnqueue fails only if the instance was disposed between GetInstance and
				// taking the lock. Disposal happens after removal from the map, so the next
				// GetInstance call creates a fresh instance.
				do
				{
					workUnit = GetInstance(context);
				}
				while (!workUnit.TryEnqueue(qItem));
			}
		}

		private static PermissionCalculationQueue GetInstance(IContext context)
		{
			List<KeyValuePair<string, PermissionCalculationQueue>>
				snapshot;

			lock (_instanceByContextId)
			{
				// Only the copy is made under the map lock; the checks below take each instance's
				// own lock and run outside the map lock.
				snapshot = _instanceByContextId.ToList();
			}

			// An instance is stale when it has no worker, its context is unusable, or it is
			// disposed; the caller's own context is always kept.
			List<string>
				obsoleteContexts = snapshot
						.Where(w => !w.Value.ManagedThreadId.HasValue || !w.Value.IsContextUsable || !w.Value.IsValid) //Remove dispoed contexts and empty queues
						.Select(w => w.Key)
						.Where(k => k != context.Id) //do not dispose the queue of the current context
						.ToList();

			lock (_instanceByContextId)
			{
				foreach (string obsoleteContext in obsoleteContexts)
				{
					if (_instanceByContextId.TryRemove(obsoleteContext, out PermissionCalculationQueue unit))
					{
						// An instance that still holds a current or queued item is not disposed
						// and is put back under its key.
						if (!TryToDispose(unit))
						{
							_instanceByContextId.AddOrUpdate(obsoleteContext, unit, (_, __) =>
							{
								throw new InvalidOperationException("Impossible State");//Something is wrong with our locking code!
							});
						}
					}
				}
			}

			string
				contextId = context.Id;

			IEventLog
				eventLog = context.EventLog;

			lock (_instanceByContextId)
			{
				return _instanceByContextId.GetOrAdd(context.Id, _ => new PermissionCalculationQueue(context, contextId, eventLog));
			}
		}

		private static PermissionCalculationQueueItemBase TryCombineTaskWithExistingTaskInQueue(TaskBasePermissionRecalculation calculationTask)
		{
			PermissionCalculationQueue
				instance = GetInstance(calculationTask.Context);

			return instance?.TryCombineTaskWithExistingTaskInQueue_Internal(calculationTask);
		}
		
		/// <summary>
		/// Runs the item inside a suspension scope for its facet and mode. It then waits without
		/// limit for every item the run queued elsewhere, and returns true only when all of that is
		/// done.
		/// </summary>
		private static bool TryRunSynchronously(PermissionCalculationQueueItemBase qItem, IContext context, ref int remainingRetries, ref int retryCount)
		{
			try
			{
				GetInstance(context)?.ReportQueueState();

				IEnumerable<PermissionCalculationQueueItemBase>
					queuedItems;

				using (new SuspendPermissionCalculationScope(context, qItem.Facet, qItem.Mode))
				{
					qItem.Run(out queuedItems);
				}

				foreach (PermissionCalculationQueueItemBase queuedItem in queuedItems)
				{
					queuedItem.WaitFinishing(-1);
				}

				return true;
			}
			catch (PermissionCalculationInvalidScopeException)
			{
				if (remainingRetries > 0)
				{
					remainingRetries--;

					// The sleep is 100 * 10^min(retryCount/2, 3) ms with integer division: tries
					// 0–1 sleep 100 ms, 2–3 sleep 1 s, 4–5 sleep 10 s, and 6 or more sleep 100 s.
					Thread.Sleep(100 * (int) Math.Pow(10, Math.Min(retryCount / 2, 3)));

					retryCount++;

					return false;
				}
				else
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Checking for emptiness and disposing under the instance lock means TryEnqueue, which
		/// takes the same lock, either gets in first or then sees IsValid as false.
		/// </summary>
		private static bool TryToDispose(PermissionCalculationQueue workUnit)
		{
			lock (workUnit._lockObject)
			{
				if (!workUnit.IsQueueEmpty())
				{
					return false;
				}

				workUnit.Dispose();

				return true;
			}
		}


		/// <summary>
		/// Cancels every queued item, sub-task queue first, and logs a warning and a stack trace
		/// for each. It then aborts the worker and clears the references. Later calls only suppress
		/// finalization.
		/// </summary>
		public void Dispose()
		{
			if (!_disposedValue)
			{
				lock (_lockObject)
				{
					while (_queueSubTaskCreating.TryDequeue(out PermissionCalculationQueueItemBase item))
					{
						LoggingUtility.LogWarning(_eventLog ?? ExternalServices.SystemEventLog, 0, "Aborting PermissionQueueItem for Context {Context} due to dispose of WorkUnit", _contextId ?? "unknown");
						LoggingUtility.LogError(_eventLog ?? ExternalServices.SystemEventLog, 0, ReflectionHelpers.GetStackTrace(". "));
						
						item.CancelCalculation();
					}

					while (_queueCalculating.TryDequeue(out PermissionCalculationQueueItemBase item))
					{
						LoggingUtility.LogWarning(_eventLog ?? ExternalServices.SystemEventLog, 0, "Aborting PermissionQueueItem for Context {Context} due to dispose of WorkUnit", _contextId ?? "unknown");
						LoggingUtility.LogError(_eventLog ?? ExternalServices.SystemEventLog, 0, ReflectionHelpers.GetStackTrace(". "));

						item.CancelCalculation();
					}

					// The abort raises ThreadAbortException on the worker; if an item is running,
					// EvaluateQueue catches it and cancels that item.
					_worker?.Abort();

					_context = null;
					_eventLog = null;
					_worker = null;
					_disposedValue = true;
				}
			}

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Unlike TryToDispose, this disposes the instance even when items are pending, and they
		/// are cancelled. A null context is ignored.
		/// </summary>
		internal static void AbortQueueAndDisposeInstance(IContext context)
		{
			if (context == null)
			{
				return;
			}

			lock (_instanceByContextId)
			{
				if (_instanceByContextId.TryRemove(context.Id, out PermissionCalculationQueue unit))
				{
					unit.Dispose();
				}
			}
		}

		internal static PermissionCalculationQueueItemBase EnqueueTask(TaskBasePermissionRecalculation calculationTask, bool runSynchronously, int maxSyncRetries = -1)
		{
			if (calculationTask == null)
			{
				throw new ArgumentNullException(nameof(calculationTask));
			}

			// While a recalculation scope is active, that scope collects the task, and the
			// returned item is a placeholder without a task.
			if (PermissionRecalculationScopeBase.TryAddTaskToCurrentCalculationScopeIfAny(calculationTask, runSynchronously, maxSyncRetries))
			{
				return new PermissionCalculationQueueItem(); //no real queue item - scope is already active
			}

			if (!runSynchronously)
			{
				// Only asynchronous requests are merged. The first queued item whose CombineTasks
				// accepts the task is returned, so the caller waits on that shared item.
				PermissionCalculationQueueItemBase existingCalcItem = TryCombineTaskWithExistingTaskInQueue(calculationTask);
				if (existingCalcItem != null)
				{
					return existingCalcItem;
				}
			}

			PermissionCalculationQueueItem
				newCalcItem = new PermissionCalculationQueueItem(calculationTask, null);

			EnqueueItem(calculationTask.Context, runSynchronously, maxSyncRetries, newCalcItem);

			return newCalcItem;
		}

		internal static IEnumerable<int> GetAllManagedThreadIds()
		{
			return _instanceByContextId.Select(w => w.Value.ManagedThreadId)
					.Where(v => v.HasValue)
					.Select(v => v.Value)
					.ToList();
		}

		internal static ThreadsafeDictionary<string, string> GetFacetSuspensionDictionary(IContext context)
		{
			return _suspensionDictionaries.GetOrAdd(context.Id, _ => new ThreadsafeDictionary<string, string>());
		}

		/// <summary>
		/// Counts only waiting items; CurrentItem is not included.
		/// </summary>
		internal int GetQueueItemCount()
		{
			ReportQueueState();

			lock (_lockObject)
			{
				return _queueSubTaskCreating.Count + _queueCalculating.Count;
			}
		}

		internal static int GetQueueItemCountForContext(IContext context)
		{
			return GetInstance(context).GetQueueItemCount();
		}

		internal bool IsQueueEmpty()
		{
			return IsQueueEmpty(out _, out _);
		}

		internal bool IsQueueEmpty(out PermissionCalculationQueueItemBase currentItem, out PermissionCalculationQueueItemBase nextItem)
		{
			ReportQueueState();

			lock (_lockObject)
			{
				currentItem = CurrentItem;

				// If the sub-task queue is empty, the second TryPeek overwrites nextItem with the
				// head of the calculating queue; if both are empty it is set to null.
				if (!_queueSubTaskCreating.TryPeek(out nextItem) && !_queueCalculating.TryPeek(out nextItem))
				{
					nextItem = null;
				}
			}

			return CurrentItem == null && nextItem == null;
		}

		internal static bool IsQueueEmptyForContext(IContext context)
		{
			return GetInstance(context).IsQueueEmpty();
		}

		internal void StartWorkerIfNotAlreadyRunning()
		{
			ReportQueueState();

			lock (_lockObject)
			{
				if (!IsValid)
				{
					throw new InvalidOperationException();
				}

				// The null-conditional compares null to false, which gives true, so a new thread
				// is started when there is no worker or when the last one has stopped or been
				// aborted.
				if (_worker?.ThreadState.In(System.Threading.ThreadState.Stopped, System.Threading.ThreadState.Aborted) != false)
				{
					_worker = ThreadManager.RunInNewThread(RunInThread, startImmediately: false, setApartmentStateManually: false);
				}
			}
		}

		/// <summary>
		/// A newly created instance has no current or queued item, so this returns true at once for
		/// a context that has queued nothing.
		/// </summary>
		internal static bool WaitForQueue(IContext context, int waitMaxSeconds = -1)
		{
			PermissionCalculationQueue
				instance = GetInstance(context);

			return instance.WaitForAllItems(waitMaxSeconds);
		}

		/// <summary>
		/// Handles one polling step of the worker loop: returns false to end the thread, or true to
		/// keep polling.
		/// </summary>
		private bool EvaluateQueue(FixedContext newContext, Stopwatch stopwatch)
		{
			ReportQueueState();

			PermissionCalculationQueueItemBase
				newItem = null;

			lock (_lockObject)
			{
				if (!IsValid)
				{
					throw new InvalidOperationException();
				}

				// The idle stopwatch restarts only when an item is taken, so idle time includes
				// that item's run time. For example, after an item that ran 7 s, the first empty
				// poll ends the worker.
				if (_queueSubTaskCreating.TryDequeue(out newItem) || _queueCalculating.TryDequeue(out newItem))
				{
					CurrentItem = newItem;

					stopwatch.Restart();
				}
				else if (stopwatch.Elapsed > TimeSpan.FromSeconds(MAX_SECONDS_TO_KEEP_IDLE_WORKER_THREAD))
				{
					// Clearing _worker under the lock makes StartWorkerIfNotAlreadyRunning, which
					// checks under the same lock, start a new thread for any later enqueue.
					_worker = null;

					return false;
				}
			}

			if (newItem == null)
			{
				Thread.Sleep(100);

				return true;
			}

			try
			{
				using (new SuspendPermissionCalculationScope(newContext, newItem.Facet, newItem.Mode))
				{
					newItem.Run(out _);
				}
			}
			catch (SuspendPermissionCalculationException obConcurrency)
			{
				LoggingUtility.LogException(obConcurrency, 0, Resources.OpResult_CalculationInProgress, TraceEventType.Verbose, true);

				// requeue the task
				int
					maxReenqueueCount = 0;

				newItem.ReenqueueCount++;

				lock (_lockObject)
				{
					if (!IsValid)
					{
						throw new InvalidOperationException();
					}

					ConcurrentQueue<PermissionCalculationQueueItemBase>
						queue = _queueCalculating;

					if (newItem.TaskPriority == PriorityCategory.SubTaskCreating)
					{
						queue = _queueSubTaskCreating;
					}

					queue.Enqueue(newItem);

					if (queue.TryPeek(out PermissionCalculationQueueItemBase nextItem))
					{
						maxReenqueueCount = nextItem.ReenqueueCount;
					}
				}

				// The item goes back to the tail of its own priority queue. The back-off uses the
				// reenqueue count of that queue's head: a head at count 3 gives 3/2 = 1, which is
				// 1000 ms.
				Thread.Sleep(100 * (int) Math.Pow(10, Math.Min(maxReenqueueCount / 2, 3)));
			}
			catch (ThreadAbortException)
			{
				newItem.CancelCalculation();
				_worker = null;

				return false;
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);

				// Other failures are logged and passed to the item's callback, and the worker
				// moves on to the next item.
				newItem.OnException?.Invoke(ex);
			}
			finally
			{
				// Runs on every outcome, including the requeue case, so IsQueueEmpty counts a
				// requeued item only through the queue.
				CurrentItem = null;
			}

			return true;
		}

		private void ReportQueueState([System.Runtime.CompilerServices.CallerMemberName] string callerName = null)
		{
			lock (_lockObject)
			{
				if (_eventLog == null)
				{
					return;
				}

				LoggingUtility.LogVerbose(_eventLog, 0,
					"State of Queue for context '{ContextId}': Caller={CallerName}, Count={Count}, CurrentItem={CurrentItem}, IsValid={IsValid}, ManagedThreadId={ManagedThreadId}",
					_contextId, callerName, _queueSubTaskCreating.Count + _queueCalculating.Count, CurrentItem, IsValid, ManagedThreadId);
			}
		}

		/// <summary>
		/// Registers a user service that returns the storage's system user and a context service
		/// with the Administrator role. It then builds a FixedContext from this instance's context
		/// and polls until EvaluateQueue returns false, after which the context is disposed.
		/// </summary>
		private void RunInThread()
		{
			ReportQueueState();

			Func<IUser> userGetterGetter = _context.Storage.GetSystemUser;
			FixedUserService fixedUserService = new FixedUserService(() => userGetterGetter?.Invoke().Name, () => userGetterGetter?.Invoke());
			ServiceLocator.Current.RegisterInstance<Evvitor.Base.Framework.Services.IUserService>(fixedUserService);

			using (FixedContext newContext = new FixedContext(_context.Storage, _context.BaseContext, true))
			{
				FixedContextService
					fixedContextService = new FixedContextService(newContext, () => Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator);

				ServiceLocator.Current.RegisterInstance<Evvitor.Base.Framework.Services.ContextService.IContextService>(fixedContextService);

                Stopwatch
					idleStopWatch = Stopwatch.StartNew();

                bool
					continueWork = true;

				while (continueWork)
				{
					continueWork = EvaluateQueue(newContext, idleStopWatch);
				}
			}
		}

		private PermissionCalculationQueueItemBase TryCombineTaskWithExistingTaskInQueue_Internal(TaskBasePermissionRecalculation task)
		{
			ReportQueueState();

			lock (_lockObject)
			{
				if (_eventLog != null)
				{
					LoggingUtility.LogVerbose(_eventLog, 0, "Queue Item Count for {ContextId}: {Count}", _contextId, GetQueueItemCount());
				}

				PermissionCalculationQueueItemBase
					combineTaskWithExistingTaskInQueue = _queueSubTaskCreating.Concat(_queueCalculating)
						.FirstOrDefault(i => i.CombineTasks(task));

				if (combineTaskWithExistingTaskInQueue != null && _eventLog != null)
				{
					LoggingUtility.LogVerbose(_eventLog, 0, "Proxy Count for queue item {Key} of {ContextId}: {ProxyCount}", combineTaskWithExistingTaskInQueue.TaskKey, _contextId, combineTaskWithExistingTaskInQueue.ProxyCount);
				}

				return combineTaskWithExistingTaskInQueue;
			}
		}

		private bool TryEnqueue(PermissionCalculationQueueItemBase qItem)
		{
			ReportQueueState();

			lock (_lockObject)
			{
				//we are running at the same time as PermissionCalculationQueue.TryToDispose()
				//It might happen that we are already disposed - then we simply return here
				if (!IsValid)
				{
					return false;
				}

				// The item keeps a reference to the queue that owns it.
				qItem.CalculationQueue = this;

				ConcurrentQueue<PermissionCalculationQueueItemBase>
					queue = _queueCalculating;

				if (qItem.TaskPriority == PriorityCategory.SubTaskCreating)
				{
					queue = _queueSubTaskCreating;
				}

				queue.Enqueue(qItem);

				StartWorkerIfNotAlreadyRunning();

				return true;
			}
		}

		/// <summary>
		/// Polls every 100 ms and restarts the worker if it has exited. A waitMaxSeconds of zero or
		/// less means int.MaxValue ms. For example, 3 gives 3000 ms, which is at most 30 polls
		/// before returning false.
		/// </summary>
		private bool WaitForAllItems(int waitMaxSeconds = -1)
		{
			ReportQueueState();

			if (!IsValid)
			{//Nothing to wait for
				return false;
			}

			int
				waitTimeout = waitMaxSeconds > 0 ? waitMaxSeconds * 1000 : int.MaxValue;

			while (waitTimeout > 0)
			{
				if (IsQueueEmpty())
				{
					return true;
				}

				StartWorkerIfNotAlreadyRunning();

				Thread.Sleep(100);

				waitTimeout -= 100;
			}

			return false;
		}
	}
}
