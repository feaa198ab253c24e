using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Attaches a feedback item to the in-process version of its related entity.
  /// </summary>
 /// <seealso cref="WorkflowActionBase" />
  public class AttachFeedbackToVersionAction : WorkflowActionBase
  {
    /// <summary>
    /// Executes the function given as workflow action by doing the following steps:
    /// 1. Resolves the entity related to the feedback and its in-process version
    /// 2. Connects the feedback to the center shape of the association diagram of that version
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
      // Entities that are not items cannot be feedback, so the action reports failure without
      // touching any version.
      if (!(entity is IItem))
      {
        return false;
      }
      var feedback = (IItem)entity;
      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
      var feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
      var relatedEntity = feedbackBehaviour.GetRelatedEntityFromFeedback(feedback);
      // The lookup uses the in-process version when there is one, or the default returned by the
      // release behaviour, so feedback lands on the version currently being worked on.
      var relatedWorkingOrInProcessVersion = releaseBehaviour.GetInProcessOrDefault(user, null, relatedEntity, default);
      // A version without an association diagram has no shape to connect to, so the action fails
      // rather than throwing.
      if (!relatedWorkingOrInProcessVersion.TryGetAssociationDiagram(out var relatedDiagram))
      {
        return false;
      }
      var relatedShape = relatedDiagram.GetCenterShape();
      // The result of the connect call becomes the action result; the created connector and
      // related output are discarded.
      return ShapeUtility.Connect(relatedShape, feedback, out _, out _);
    }
  }
}
