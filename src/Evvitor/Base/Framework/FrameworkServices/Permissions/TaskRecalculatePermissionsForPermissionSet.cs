/*
 * Defines three recalculation tasks, for groups, permission sets and redirects. All three have
 * Order 30, Calculating priority and their class name as TaskKey, and their Run methods hand the
 * proxy values to PermissionHelper. Only the redirect task carries a facet and uses OnlyRedirects
 * mode; the other two use NoRedirects without a facet. Only the permission-set task can report
 * queued items, which the synchronous path in PermissionCalculationQueue then waits on.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System.Collections.Generic;
	using System.Linq;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	internal class TaskRecalculatePermissionsForGroups : TaskBasePermissionRecalculation
	{
		public TaskRecalculatePermissionsForGroups(IEnumerable<ProxyBase> proxies, IContext context)
					: base(proxies, context, null, PermissionHelper.PermissionCalculationMode.NoRedirects, null)
		{
		}


		internal override int Order
		{
			get
			{
				return 30;
			}
		}

		internal override PermissionCalculationQueue.PriorityCategory TaskPriority
		{
			get
			{
				return PermissionCalculationQueue.PriorityCategory.Calculating;
			}
		}


		protected override string TaskKey
		{
			get
			{
				return nameof(TaskRecalculatePermissionsForGroups);
			}
		}


		internal override void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
		{
			// An empty result leaves TryRunSynchronously nothing to wait for after the run.
			queuedItems = Enumerable.Empty<PermissionCalculationQueueItemBase>();

			PermissionHelper.RecalculatePermissionsForGroups_Internal(_proxies.Values, null);
		}
	}


	internal class TaskRecalculatePermissionsForPermissionSet : TaskBasePermissionRecalculation
	{
		public TaskRecalculatePermissionsForPermissionSet(IEnumerable<ProxyBase> proxies, IContext context)
					: base(proxies, context, null, PermissionHelper.PermissionCalculationMode.NoRedirects, null)
		{
		}


		internal override int Order
		{
			get
			{
				return 30;
			}
		}

		internal override PermissionCalculationQueue.PriorityCategory TaskPriority
		{
			get
			{
				return PermissionCalculationQueue.PriorityCategory.Calculating;
			}
		}


		protected override string TaskKey
		{
			get
			{
				return nameof(TaskRecalculatePermissionsForPermissionSet);
			}
		}


		internal override void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
		{
			// Unlike the other two tasks, this one passes on whatever items the helper queued, so
			// a synchronous caller waits for them too.
			PermissionHelper.RecalculatePermissionsForPermissionSets_Internal(_proxies.Values, out queuedItems);
		}
	}


	internal class TaskRecalculatePermissionRedirects : TaskBasePermissionRecalculation
	{
		/// <summary>
		/// The facet is passed to the base class, which makes the queue's suspension scope cover
		/// that facet for this task.
		/// </summary>
		public TaskRecalculatePermissionRedirects(IEnumerable<ProxyBase> proxies, IContext context, Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet facet)
					: base(proxies, context, facet, PermissionHelper.PermissionCalculationMode.OnlyRedirects, null)
		{
		}


		internal override int Order
		{
			get
			{
				return 30;
			}
		}

		internal override PermissionCalculationQueue.PriorityCategory TaskPriority
		{
			get
			{
				return PermissionCalculationQueue.PriorityCategory.Calculating;
			}
		}
		

		protected override string TaskKey
		{
			get
			{
				return nameof(TaskRecalculatePermissionRedirects);
			}
		}


		internal override void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
		{
			queuedItems = Enumerable.Empty<PermissionCalculationQueueItemBase>();

			PermissionHelper.RecalculatePermissionRedirects_Internal(_proxies.Values);
		}
	}
}
