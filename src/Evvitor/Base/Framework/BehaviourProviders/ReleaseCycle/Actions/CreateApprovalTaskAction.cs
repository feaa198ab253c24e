using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Creates an approval task.
  /// </summary>
  /// <seealso cref="WorkflowActionBase" />
  public class CreateApprovalTaskAction : WorkflowActionBase
  {
    private readonly string _mailType;
    private readonly string _onApprovedMailType;
    private readonly string _onApprovedTaskType;
    private readonly string _onRejectedMailType;
    private readonly string _onRejectedTaskType;
    private readonly string _rawTaskRecipients;
    private readonly bool _rejectSiblingTasks;
    private readonly HashSet<string> _taskRecipients;
    private readonly string _taskType;
    private readonly string _transitionKey;

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateApprovalTaskAction" /> class.
    /// </summary>
    /// <param name="settings">The settings.</param>
    public CreateApprovalTaskAction(WorkflowActionSettings settings) : base(settings)
    {
      if (settings == null)
      {
        throw new ParameterException(nameof(settings), ".ctor");
      }

      // Without TaskRecipients the default is a one-element set holding the whole string "Owner,
      // OrgUnit_Owner". Here that string is not split on the comma.
      _taskRecipients = settings.TryGetValue("TaskRecipients", out var setting) ? setting.SplitValueToHashSet() : new HashSet<string> { "Owner, OrgUnit_Owner" };
      // This is a space-joined copy of the recipient keys.
      _rawTaskRecipients = string.Join(" ", _taskRecipients);

      // TransitionKey, MailType and TaskType are required; a missing or null value stops
      // construction. The mail and task types for approved and rejected outcomes are optional and
      // may stay null.
      if (!settings.TryGetValue("TransitionKey", out setting) || setting.Value == null)
      {
        throw new System.InvalidOperationException("Setting 'TransitionKey' not found.");
      }

      _transitionKey = setting.Value;

      if (!settings.TryGetValue("MailType", out setting) || setting.Value == null)
      {
        throw new System.InvalidOperationException("Setting 'MailType' not found.");
      }

      _mailType = setting.Value;

      if (settings.TryGetValue("OnApprovedMailType", out setting))
      {
        _onApprovedMailType = setting.Value;
      }

      if (settings.TryGetValue("OnRejectedMailType", out setting))
      {
        _onRejectedMailType = setting.Value;
      }

      if (!settings.TryGetValue("TaskType", out setting) || setting.Value == null)
      {
        throw new System.InvalidOperationException("Setting 'TaskType' not found.");
      }

      _taskType = setting.Value;

      if (settings.TryGetValue("OnApprovedTaskType", out setting))
      {
        _onApprovedTaskType = setting.Value;
      }

      if (settings.TryGetValue("OnRejectedTaskType", out setting))
      {
        _onRejectedTaskType = setting.Value;
      }

      // Sibling rejection is on only when the setting parses to true. A missing, false or
      // unparsable value all give false.
      _rejectSiblingTasks = settings.TryGetValue("RejectSiblingTasks", out setting) && setting.ValueToNullableBool() == true;
    }

    /// <summary>
    /// Executes the given function by doing the following steps:
    /// - Creates an approval task for each user related to the given entity
    /// - Append the created tasks to the workflow history item of the given workflow history defintion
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

      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
      var taskBehaviour = context.Behaviours.TaskBehaviour;

      // Resolve approval task type
      if (!releaseBehaviour.Types.TryGetValue("ApprovalTask", out _))
      {
        throw new WorkflowActionException("The task type 'ApprovalTask' was not found.");
      }

      // Entities without a release cycle element type get no tasks, and the action reports
      // failure.
      var definition = releaseBehaviour.GetReleaseCycleElementType(entity);
      if (definition == null)
      {
        return false;
      }

      var tasks = new List<IItem>();
      var usersWithTask = new List<IUser>();

      // Recipient keys are processed one at a time so that each task records which attribute
      // selected its user.
      foreach (var taskRecipient in _taskRecipients)
      {
        var r = ResolveUsers(context, entity, new HashSet<string>() { taskRecipient }, user).ToList();
        // Users who already received a task from an earlier key are removed, so a user named by
        // both Owner and OrgUnit_Owner gets a single task. The loop walks a copy because r is
        // modified inside it.
        foreach (var rc in r.ToList())
        {
          if (usersWithTask.Contains(rc))
          {
            r.Remove(rc);
          }
        }

        // A key that resolves to no new users is skipped, and no attribute key is looked up for
        // it.
        if (r.IsEmpty())
        {
          continue;
        }

        var attributeKey = BehaviourHelpers.GetAttributeKeyFromProperty(entity, user, taskRecipient);
        var taskAttributes = GetStorageAttributesToSet(attributeKey);
        tasks.AddRange(r.Select(u => taskBehaviour.CreateTask(entity, _taskType, u, null, taskAttributes)).Select(t => t.GetMappedItem()).ToList());
        usersWithTask.AddRange(r);
      }

      // This runs even when tasks is empty. The All operator is passed with the created tasks.
      releaseBehaviour.AppendToWorkflowHistory(entity, tasks, ConstraintOperator.All);

      return true;
    }

    /// <summary>
    /// Resolves the users related to the given entity to build the task recipients.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="entity">The given entity.</param>
    /// <param name="attributes">The attributes of the given entity.</param>
    /// <param name="user">The given user.</param>
    /// <returns>Returns the users related to the given entity to build the task recipients.</returns>
    protected virtual IEnumerable<IUser> ResolveUsers(IContext context, IEntity entity, HashSet<string> attributes, IUser user)
    {
      return UserUtility.ResolveUsers(entity, attributes, user, out _);
    }

    /// <summary>
    /// Gets the storage attributes to set.
    /// </summary>
    /// <param name="userAttribute">The user attribute.</param>
    /// <returns>Returns the storage attributes to set.</returns>
    private Dictionary<string, object> GetStorageAttributesToSet(string userAttribute = null)
    {
      var attributesToSet = new Dictionary<string, object>();
      // Transition key and sibling flag are always written, even when null or false. The other
      // values are written only when non-blank.
      attributesToSet["application/x-attribute.release-cycle.transition-key"] = _transitionKey;
      attributesToSet["application/x-attribute.delete-sibling-tasks"] = _rejectSiblingTasks;

      if (!string.IsNullOrWhiteSpace(_mailType))
      {
        attributesToSet["application/x-attribute.release-cycle.mail-type"] = _mailType;
      }
      if (!string.IsNullOrWhiteSpace(_onApprovedMailType))
      {
        attributesToSet["application/x-attribute.release-cycle.on-approved-mail-type"] = _onApprovedMailType;
      }
      if (!string.IsNullOrWhiteSpace(_onRejectedMailType))
      {
        attributesToSet["application/x-attribute.release-cycle.on-rejected-mail-type"] = _onRejectedMailType;
      }
      if (!string.IsNullOrWhiteSpace(_taskType))
      {
        attributesToSet["application/x-attribute.release-cycle.task-type"] = _taskType;
      }
      if (!string.IsNullOrWhiteSpace(_onApprovedTaskType))
      {
        attributesToSet["application/x-attribute.release-cycle.on-approved-task-type"] = _onApprovedTaskType;
      }
      if (!string.IsNullOrWhiteSpace(_onRejectedTaskType))
      {
        attributesToSet["application/x-attribute.release-cycle.on-rejected-task-type"] = _onRejectedTaskType;
      }
      // The user attribute lets a task be traced back to the recipient key that produced it.
      if (!string.IsNullOrWhiteSpace(userAttribute))
      {
        attributesToSet["application/x-attribute.task-behaviour.user-attribute"] = userAttribute;
      }

      return attributesToSet;
    }
  }
}
