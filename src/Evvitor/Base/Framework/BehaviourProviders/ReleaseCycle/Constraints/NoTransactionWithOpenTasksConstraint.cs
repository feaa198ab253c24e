using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Check that none of the last tasks is in one of the configured states
  /// </summary>
  public class NoTransactionWithOpenTasksConstraint: TransitionConstraintBase {
    /// <summary>
    /// Left null when settings are null, which makes IsMatched throw.
    /// </summary>
    private readonly HashSet<string> _taskStates;

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the NoTransactionWithOpenTasksConstraint class
    /// </summary>
    /// <param name="settings">The Constraint Setting</param>
    public NoTransactionWithOpenTasksConstraint(ConstraintSetting settings) {
      if (settings == null) { return; }
      KeyValueSetting setting;
      _taskStates = settings.TryGetValue("TaskStates", out setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
    }
    #endregion

    #region ValidateTasks

    /// <summary>
    /// Checks whether the Given entity is matched
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">Indicates the user who can perform the transition as parameter</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns True if no task is in one of the configured states otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      // A missing entity, user or release behaviour blocks the change.
      if (entity == null) { return false; }
      if (user == null) { return false; }
      var cs = ServiceLocator.Current.GetService<IContextService>();

      var context = cs.Current;
      var releaseBehaviour = context.Behaviours == null ? null  : context.Behaviours.ReleaseBehaviour;
      if (releaseBehaviour == null) { return false; }

      //here we can't use the current user's role, as this constraint is also used in case of schedule release jobs, which will run under CmsService role
      var taskShapes = releaseBehaviour.GetLastTaskShapes(entity);

      // A task with no status reads as null and never blocks. An entity with no tasks passes.
      return taskShapes.All(t => !_taskStates.Contains(StorageUtility.GetAttributeValue<string>(t.Item, "ATX_TASK_STATUS", null)));
    }
    #endregion
  }
}
