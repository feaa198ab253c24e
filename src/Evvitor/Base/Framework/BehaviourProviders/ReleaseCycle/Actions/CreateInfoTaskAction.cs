using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using StorageUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Creates an information task.
  /// </summary>
  public class CreateInfoTaskAction : WorkflowActionBase
  {
    private readonly string _mailType;
    private readonly HashSet<string> _relatedEntityTargetStates;
    private readonly string _taskType;
    private readonly string _transitionKey;

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateInfoTaskAction" /> class.
    /// </summary>
    /// <param name="settings">The settings.</param>
    public CreateInfoTaskAction(WorkflowActionSettings settings) : base(settings)
    {
      if (settings == null)
      {
        throw new ParameterException(nameof(settings), ".ctor");
      }

      if (settings.TryGetValue("TransitionKey", out var setting))
      {
        _transitionKey = setting.Value;
      }

      if (settings.TryGetValue("MailType", out setting))
      {
        _mailType = setting.Value;
      }

      if (settings.TryGetValue("TaskType", out setting))
      {
        _taskType = setting.Value;
      }

      _relatedEntityTargetStates = settings.TryGetValue("RelatedEntityTargetStates", out setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
    }

    /// <summary>
    /// Executes the function given by the workflow action by doing the following steps:
    /// - Create an information task for each related version.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="entity">The given entity.</param>
    /// <param name="parentEntity">The parent entity.</param>
    /// <param name="user">The given user.</param>
    /// <param name="transition">The transition.</param>
    /// <returns>Returns true if the action has been executed successfully, false otherwise.</returns>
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
      // Search for related entities for notification, needed for release version
      var relatedActions = GetRelatedEntity(entity, taskBehaviour.AttributeAssignedTo).ToList();
      var notifiedUsers = new HashSet<IUser>();
      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;

      // This phase runs only when related entities exist. Downloaders below are notified either
      // way.
      if (!relatedActions.IsEmpty())
      {
        // Every notified flag is reset first, so flags from an earlier run do not suppress this
        // run's notifications.
        relatedActions.ForEach(c => c.SetAttributeValue("application/x-attribute.release-cycle.task-notified", false));

        // Filter db actions and resolve users from them
        foreach (int layerId in relatedActions.Where(s => s.Item.Type.StartsWith("OTX_SYSTASK", System.StringComparison.OrdinalIgnoreCase)).Select(s => s.GetLayerId()).Distinct())
        {
          // Candidates are done system tasks in an allowed state (any state when none is
          // configured) that are not yet flagged. They are grouped by assignee, and
          // notifiedUsers.Add keeps each user to one task across all layers.
          foreach (IUser notificationUser in relatedActions
            .Where(s =>
              // Filter by given target state e.g. InProcess
              _relatedEntityTargetStates.IsEmpty() || _relatedEntityTargetStates.Contains(releaseBehaviour.GetCurrentState(s.Item)))
            .Where(s => s.Item.Type.StartsWith("OTX_SYSTASK", System.StringComparison.OrdinalIgnoreCase))
            .Where(s => releaseBehaviour.IsInState(s.Item, taskBehaviour.StateDone))
            .Where(s => !StorageUtility.GetAttributeValue<bool>(s, "application/x-attribute.release-cycle.task-notified"))
            .GroupBy(s => RelatedEntitiesContext.GetOriginKey(s.Item, taskBehaviour.AttributeAssignedTo))
            .SelectMany(g => g.First().Item.ResolveUsers(taskBehaviour.AttributeAssignedTo.YieldThis()))
            .Where(u => notifiedUsers.Add(u)))
          {
            // The acting user never gets a task for their own transition. They are still counted
            // in notifiedUsers.
            if (notificationUser.OriginKey == user.OriginKey)
            {
              continue;
            }

            // Prepare task
            var attributesToSet = GetStorageAttributesToSet();
            _ = taskBehaviour.CreateTask(entity, _taskType, notificationUser, null, attributesToSet);
            // After a user is notified, the not-yet-to-do actions of the same layer are flagged,
            // so later layers and users skip them.
            foreach (IShape relatedAction in relatedActions.Where(s => s.GetLayerId() == layerId)
              .Where(a => !releaseBehaviour.IsInState(a.Item, taskBehaviour.StateToDo))
              .Where(a => !StorageUtility.GetAttributeValue<bool>(a, "application/x-attribute.release-cycle.task-notified")))
            {
              relatedAction.SetAttributeValue("application/x-attribute.release-cycle.task-notified", true);
            }
          }
        }
      }

      // The notification also should be send directly to the main entity downloader and the related entity (SysActions !) downloaders can also be retrieved with FindRelations(entity)
      var downloaders = string.IsNullOrEmpty(taskBehaviour.AttributeAssignedTo)
        ? releaseBehaviour.FindInProcessDownloaders(entity, _relatedEntityTargetStates)
        : entity.ResolveUsers(taskBehaviour.AttributeAssignedTo.YieldThis()).GroupBy(u => u.OriginKey).Select(g => g.First()); ;
      // Downloaders already notified in the first phase are filtered out by the shared set.
      foreach (IUser notificationUser in downloaders.Where(u => notifiedUsers.Add(u)))
      {
        if (notificationUser.OriginKey == user.OriginKey)
        {
          continue;
        }

        var attributesToSet = GetStorageAttributesToSet();
        // Like the tasks of the first phase, these tasks have no origin task.
        _ = taskBehaviour.CreateTask(entity, _taskType, notificationUser, null, attributesToSet);
      }

      return true;
    }

    /// <summary>
    /// The shapes of the entity's release cycle diagram whose items are assigned to someone, such
    /// as the tasks of its approval.
    /// </summary>
    private static IEnumerable<IShape> GetRelatedEntity(IEntity entity, string attributeAssignedTo)
    {
      return entity.GetReleaseCycleDiagram()?.GetShapes()
        .Where(s => s.Item != null && !string.IsNullOrWhiteSpace(RelatedEntitiesContext.GetOriginKey(s.Item, attributeAssignedTo)))
        ?? Enumerable.Empty<IShape>();
    }

    private Dictionary<string, object> GetStorageAttributesToSet()
    {
      var attributesToSet = new Dictionary<string, object>();
      attributesToSet["application/x-attribute.release-cycle.transition-key"] = _transitionKey;

      if (!string.IsNullOrWhiteSpace(_mailType))
      {
        attributesToSet["application/x-attribute.release-cycle.mail-type"] = _mailType;
      }
      if (!string.IsNullOrWhiteSpace(_taskType))
      {
        attributesToSet["application/x-attribute.release-cycle.task-type"] = _taskType;
      }

      return attributesToSet;
    }
  }
}
