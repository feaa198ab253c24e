namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Storage;

	/// <summary>
	/// A queue entry that runs one permission recalculation task. Without a task it stands for
	/// work that a recalculation scope collected instead, and counts as completed.
	/// </summary>
	public sealed class PermissionCalculationQueueItem : PermissionCalculationQueueItemBase
	{
		private readonly TaskBasePermissionRecalculation _task;

		public PermissionCalculationQueueItem()
		{
			Run(out _);
		}

		internal PermissionCalculationQueueItem(TaskBasePermissionRecalculation task, Action<Exception> onException)
		{
			_task = task;
			OnException = onException;
		}

		public override Facet Facet => _task?.Facet;

		public override PermissionHelper.PermissionCalculationMode Mode => _task?.Mode ?? default(PermissionHelper.PermissionCalculationMode);

		public override int ProxyCount => _task?.Proxies.Count() ?? 0;

		public override string TaskKey => _task?.Key;

		internal override PermissionCalculationQueue.PriorityCategory TaskPriority => _task?.TaskPriority ?? PermissionCalculationQueue.PriorityCategory.Calculating;

		/// <summary>
		/// Marks the proxies of the task as not calculated since the given time, so the
		/// calculation can be repeated for them later.
		/// </summary>
		public void SetLastFailedSyncCalcTimestamp(DateTime timestamp)
		{
			foreach (var proxy in _task?.Proxies ?? Enumerable.Empty<Framework.BusinessObjects.ProxyBase>())
			{
				proxy.SetAttributeValue(StorageAttributes.LAST_FAILED_PERMISSION_CALCULATION_TIMESTAMP, CultureInfo.InvariantCulture, timestamp);
			}
		}

		public override string ToString() => $"{nameof(PermissionCalculationQueueItem)} {TaskKey ?? "(none)"} ({ProxyCount} proxies)";

		internal override bool CombineTasks(TaskBasePermissionRecalculation task)
		{
			return _task != null && task != null && !IsCompleted && !IsCanceled && !IsFailed && _task.CombineTask(task) != null;
		}

		protected override void RunCalculation(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
		{
			if (_task == null)
			{
				queuedItems = Enumerable.Empty<PermissionCalculationQueueItemBase>();
				return;
			}

			_task.Run(out queuedItems);
		}
	}
}
