/*
 * Recalculates permissions for users. It is the task type with SubTaskCreating priority, so the
 * worker takes it before any queued calculating task. It accepts optional task proxies that go to
 * the base class, and its Run passes them to PermissionHelper and hands back the items the helper
 * queued for synchronous callers to wait on.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System.Collections.Generic;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	internal class TaskRecalculatePermissionsForUser : TaskBasePermissionRecalculation
	{
		public TaskRecalculatePermissionsForUser(IEnumerable<ProxyBase> proxies, IContext context, IEnumerable<ProxyBase> taskProxies = null)
				: base(proxies, context, null, PermissionHelper.PermissionCalculationMode.NoRedirects, taskProxies)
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
				return PermissionCalculationQueue.PriorityCategory.SubTaskCreating;
			}
		}

		protected override string TaskKey
		{
			get
			{
				return nameof(TaskRecalculatePermissionsForUser);
			}
		}


		internal override void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
		{
			PermissionHelper.RecalculatePermissionsForUser_Internal(_proxies.Values, true, TaskProxies, out queuedItems);
		}
	}
}
