using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Closes open tasks.
  /// </summary>
  public class CloseOpenTasksAction : WorkflowActionBase
  {
    private readonly CloseOpenTasksMode _mode;
    private readonly HashSet<string> _taskTypes;

    /// <summary>
    /// Initializes a new instance of the <see cref="CloseOpenTasksAction" /> class.
    /// </summary>
    /// <param name="settings">The settings.</param>
    public CloseOpenTasksAction(WorkflowActionSettings settings) : base(settings)
    {
      if (settings == null)
      {
        throw new ParameterException(nameof(settings), ".ctor");
      }

      // TaskTypes is optional. Without it the set stays empty, and AutoClose receives an empty
      // filter.
      if (settings.TryGetValue("TaskTypes", out var setting))
      {
        _taskTypes = setting.SplitValueToHashSet();
      }
      else
      {
        _taskTypes = new HashSet<string>();
      }

      // If CloseOpenTasksMode is missing or does not parse as an enum name, _mode keeps the
      // default value of CloseOpenTasksMode.
      if (settings.TryGetValue("CloseOpenTasksMode", out var modeSetting))
      {
        if (Enum.TryParse(modeSetting.Value, out CloseOpenTasksMode mode))
        {
          _mode = mode;
        }
      }
    }

    /// <summary>
    /// Executes the function given by the workflow action by doing the following steps:
    /// - Closes open tasks of the given task types e.g. approval tasks, or info tasks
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

      // Tasks are closed only for entities under release management. Other entities are skipped,
      // but the action still succeeds.
      if (context.Behaviours.ReleaseBehaviour.IsUnderReleaseManagement(entity))
      {
        context.Behaviours.TaskBehaviour.AutoClose(user, entity, _taskTypes, _mode);
      }

      // This returns true even when nothing was closed, because having no matching tasks is not a
      // failure.
      return true;
    }
  }
}
