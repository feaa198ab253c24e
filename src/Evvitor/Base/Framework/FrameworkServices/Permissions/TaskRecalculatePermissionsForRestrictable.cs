/*
 * A permission recalculation task that a queue item runs: it reports a fixed order, priority and
 * key, and merges with another task only when both agree on the children flag and on the set of
 * users. When run, it hands all its proxies to PermissionHelper's internal recalculation and
 * reports no follow-up queue items.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System.Collections.Generic;
	using System.Linq;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Recalculates restrictable entities (release documents, elements, diagrams, ...) of one facet
	/// and their children in the given mode, optionally only for the given users.
	/// </summary>
	internal class TaskRecalculatePermissionsForRestrictable : TaskBasePermissionRecalculation
	{
		private readonly bool _listOfProxiesContainsAllMaintainedChildren;

		private readonly List<IUser> _calculateForUsers;

		public TaskRecalculatePermissionsForRestrictable(IEnumerable<ProxyBase> proxies, IContext context, Facet facet, PermissionHelper.PermissionCalculationMode mode, bool listOfProxiesContainsAllMaintainedChildren, IEnumerable<IUser> calculateForUsers)
				: base(proxies, context, facet, mode, null)
		{
			_listOfProxiesContainsAllMaintainedChildren = listOfProxiesContainsAllMaintainedChildren;
			// Copied into a list, so later changes to the caller's sequence do not alter the
			// users. Null stays null, and CombineTask treats it as different from any list.
			_calculateForUsers = calculateForUsers?.ToList();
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
				return nameof(TaskRecalculatePermissionsForRestrictable);
			}
		}

		/// <summary>
		/// Tasks for other users, or that differ in whether the list holds all maintained children,
		/// are not merged.
		/// </summary>
		internal override TaskBasePermissionRecalculation CombineTask(TaskBasePermissionRecalculation otherTask)
		{
			var other = otherTask as TaskRecalculatePermissionsForRestrictable;
			// Users are compared only as sets of primary keys, so a task for {A, B} merges with
			// one for {B, A}, and duplicates do not matter. A task with null users never merges
			// with one that has a list, even an empty list.
			if (other == null || other._listOfProxiesContainsAllMaintainedChildren != _listOfProxiesContainsAllMaintainedChildren
				|| (_calculateForUsers == null) != (other._calculateForUsers == null)
				|| (_calculateForUsers != null && !_calculateForUsers.Select(u => u.PrimaryKey).ToHashSet().SetEquals(other._calculateForUsers.Select(u => u.PrimaryKey))))
			{
				return null;
			}

			return base.CombineTask(otherTask);
		}

		internal override void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
		{
			// Assigned first because the out parameter must be set; this task never passes queue
			// items back.
			queuedItems = Enumerable.Empty<PermissionCalculationQueueItemBase>();

			PermissionHelper.RecalculateAllPermissions_Internal(_proxies.Values, new PermissionHelper.PermissionCalculationContext(Mode, _listOfProxiesContainsAllMaintainedChildren), 0, _calculateForUsers);
		}
	}
}
