namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System;
	using System.Collections.Generic;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;

	/// <summary>
	/// An entry of the permission calculation queue of a context: what it calculates and how far
	/// it got. Completed, canceled and failed items are finished; a running item is neither.
	/// </summary>
	public abstract class PermissionCalculationQueueItemBase
	{
		private volatile bool
			_isCanceled,
			_isCompleted,
			_isFailed;

		/// <summary>
		/// Null for a calculation in no facet.
		/// </summary>
		public abstract Facet Facet { get; }

		public bool IsCanceled => _isCanceled;

		public bool IsCompleted => _isCompleted;

		public bool IsFailed => _isFailed;

		/// <summary>
		/// True while the item is in no queue, e.g. when it was run at once.
		/// </summary>
		public bool IsUnQueued => CalculationQueue == null;

		public abstract PermissionHelper.PermissionCalculationMode Mode { get; }

		/// <summary>
		/// Called with an exception of the calculation that no retry handles.
		/// </summary>
		public Action<Exception> OnException { get; set; }

		/// <summary>
		/// Number of proxies the calculation covers.
		/// </summary>
		public abstract int ProxyCount { get; }

		/// <summary>
		/// How often the item was put back into its queue because its facet was being calculated.
		/// </summary>
		public int ReenqueueCount { get; set; }

		public abstract string TaskKey { get; }

		/// <summary>
		/// The queue the item was put into; null until then.
		/// </summary>
		internal PermissionCalculationQueue CalculationQueue { get; set; }

		internal abstract PermissionCalculationQueue.PriorityCategory TaskPriority { get; }

		/// <summary>
		/// Stops an item that has not finished; it counts as finished then.
		/// </summary>
		public void CancelCalculation()
		{
			if (!_isCompleted && !_isFailed)
			{
				_isCanceled = true;
			}
		}

		/// <summary>
		/// Restarts the worker of the item's queue if it stopped while the item is unfinished.
		/// </summary>
		internal void EnsureQueueRunning()
		{
			if (_isCompleted || _isCanceled || _isFailed)
			{
				return;
			}

			CalculationQueue?.StartWorkerIfNotAlreadyRunning();
		}

		/// <summary>
		/// Takes the work of a task into this item when both can be calculated as one.
		/// </summary>
		internal abstract bool CombineTasks(TaskBasePermissionRecalculation task);

		/// <summary>
		/// Runs the calculation. A facet that is being calculated meanwhile
		/// (PermissionCalculationInvalidScopeException) leaves the item unfinished for a retry;
		/// any other exception marks it failed and is passed on.
		/// </summary>
		internal void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
		{
			queuedItems = new PermissionCalculationQueueItemBase[0];

			if (_isCanceled)
			{
				return;
			}

			try
			{
				RunCalculation(out queuedItems);
				_isCompleted = true;
			}
			catch (PermissionCalculationInvalidScopeException)
			{
				throw;
			}
			catch (Exception)
			{
				_isFailed = true;
				throw;
			}
		}

		protected abstract void RunCalculation(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems);
	}
}
