using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Creates an approval task for feedback.
  /// </summary>
  public class CreateApprovalTaskForFeedbackAction : CreateApprovalTaskAction
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="CreateApprovalTaskForFeedbackAction" /> class.
    /// </summary>
    /// <param name="settings">The settings.</param>
    public CreateApprovalTaskForFeedbackAction(WorkflowActionSettings settings) : base(settings)
    {
    }

    /// <summary>
    /// Resolves the users related to the given entity to build the task recipients.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="entity">The given entity.</param>
    /// <param name="attributes">The attributes.</param>
    /// <param name="user">The given user.</param>
    /// <returns>Returns the users related to the given entity to build the task recipients.</returns>
    protected override IEnumerable<IUser> ResolveUsers(IContext context, IEntity entity, HashSet<string> attributes, IUser user)
    {
      // Feedback must be an item. Otherwise there are no recipients, and the base action then
      // creates no tasks.
      if (!(entity is IItem item))
      {
        return Enumerable.Empty<IUser>();
      }

      var feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
      var relatedEntity = feedbackBehaviour.GetRelatedEntityFromFeedback(item);
      // Recipients come from the entity the feedback refers to, not from the feedback itself.
      // Feedback with no related entity yields no users.
      return relatedEntity == null ? Enumerable.Empty<IUser>() : base.ResolveUsers(context, relatedEntity, attributes, user);
    }
  }
}
