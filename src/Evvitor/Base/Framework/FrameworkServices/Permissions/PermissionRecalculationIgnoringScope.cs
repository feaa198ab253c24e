using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
    /// <summary>
    /// Scope that drops recalculation tasks, so no recalculation runs while it is active.
    /// </summary>
    public class PermissionRecalculationIgnoringScope : PermissionRecalculationScopeBase
    {
        /// <summary>
        /// Recalculation ignoring scope
        /// </summary>
        /// <param name="context">context</param>
        public PermissionRecalculationIgnoringScope(IContext context)
            : base(context)
        {
        }

        /// <remarks>
        /// This overrides PermissionRecalculationScopeBase and has no functionality.
        /// </remarks>
        /// <param name="calculationTask">The task, which is ignored.</param>
        internal override void AddTask(TaskBasePermissionRecalculation calculationTask)
        {
            // ignored
        }

        /// <summary>
        /// Evaluates nothing, because no tasks are ever collected.
        /// </summary>
        protected override void EvaluateCollectedTasks()
        {
            // ignored
        }
    }
}
