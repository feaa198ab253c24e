/*
 * Collects permission recalculation tasks while the scope is open, merging tasks that share a Key
 * through CombineTask. On evaluation it passes them to PermissionCalculationQueue.EnqueueTask in
 * ascending Order, waiting for each one when the release is synchronous. A nested scope whose
 * parent is still open forwards every task to that parent and evaluates nothing itself.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
	using System.Linq;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Utilities;

	public class PermissionRecalculationDeferringScope : PermissionRecalculationScopeBase
	{
		private readonly bool
			_releaseSynchonously;

		private readonly ThreadsafeDictionary<string, TaskBasePermissionRecalculation>
			_collectingTasks = new ThreadsafeDictionary<string, TaskBasePermissionRecalculation>();


		public PermissionRecalculationDeferringScope(IContext context, bool releaseSynchonously)
					: base(context)
		{
			_releaseSynchonously = releaseSynchonously;
		}


		internal override void AddTask(TaskBasePermissionRecalculation calculationTask)
		{
			// Nested scopes pass their tasks up while the parent is open, so only the outermost
			// open scope releases them.
			if (ParentScope?.IsClosed == false)
			{
				ParentScope.AddTask(calculationTask);
			}
			else
			{
				// A second task with the same Key is merged into the stored one, and the result
				// replaces it, so each key is enqueued once.
				_collectingTasks.AddOrUpdate(calculationTask.Key, calculationTask, (_, collectingTask) => collectingTask.CombineTask(calculationTask));
			}
		}

		protected override void EvaluateCollectedTasks()
		{
			if (ParentScope?.IsClosed == false)
			{//We are a child scope. Our parent has to evaluate this.
				return;
			}

			//Priority
			foreach (TaskBasePermissionRecalculation calculationTask in _collectingTasks.Values.OrderBy(t => t.Order))
			{
				PermissionCalculationQueueItemBase
					queueItem = PermissionCalculationQueue.EnqueueTask(calculationTask, _releaseSynchonously, -1);

				if (_releaseSynchonously)
				{
					// In the synchronous case each item is waited on before the next task is
					// enqueued, so the Order sequence is kept.
					queueItem.WaitFinishing(-1);
				}
			}
		}
	}
}
