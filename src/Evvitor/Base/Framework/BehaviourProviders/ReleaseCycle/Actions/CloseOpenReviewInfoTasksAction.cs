using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Closes open review info tasks.
  /// </summary>
  /// <seealso cref="WorkflowActionBase" />
  public class CloseOpenReviewInfoTasksAction : WorkflowActionBase
  {
    /// <summary>
    /// Executes the function given by the workflow action by doing the following steps:
    /// - Closes all open review tasks, which are outstanding at the time of the execution
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="entity">The given entity.</param>
    /// <param name="parentEntity">The parent entity.</param>
    /// <param name="user">The given user.</param>
    /// <param name="transition">The transition.</param>
    /// <returns>Returns true if the action has been executed successfully, false otherwise.</returns>
    /// <exception cref="ParameterException">
    /// entity
    /// or
    /// user
    /// or
    /// context
    /// </exception>
    /// <seealso cref="Execute" />
    public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
    {
      if (context == null)
      {
        throw new ParameterException(nameof(context), nameof(Execute));
      }
      if (entity == null)
      {
        throw new ParameterException(nameof(entity), nameof(Execute));
      }
      if (user == null)
      {
        throw new ParameterException(nameof(user), nameof(Execute));
      }

      var taskBehaviour = context.Behaviours.TaskBehaviour;
      // Only info tasks of the in-review type are touched. The two null filters leave the other
      // task criteria open.
      foreach (IItem task in taskBehaviour.GetTasks(entity, null, null, new[] { "OTX_SYSTASK_INFO_PROCESS_IN_REVIEW" }))
      {
        // Each matching task is marked done one at a time; there is no batch operation here.
        taskBehaviour.SetStateDone(task);
      }

      // This is true even when no review tasks were found.
      return true;
    }
  }
}
