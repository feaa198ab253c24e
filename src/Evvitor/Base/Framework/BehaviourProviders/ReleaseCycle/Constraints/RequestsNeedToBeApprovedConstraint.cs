using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Check if all Requests are Approved
  /// </summary>
  public class RequestsNeedToBeApprovedConstraint: TransitionConstraintBase {
    #region ValidateApprovalRequest

    /// <summary>
    /// Checks whether the given entity is matched with the Specified Conditions
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">Indicates the user who can perform the transition</param>
    /// <param name="message">Specified Message</param>
    /// <returns>Returns True if the element is matched with the Conditions otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      var contextService = ServiceLocator.Current.GetService<IContextService>();
      var context = contextService.Current;
      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
      var feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
      // All() is true for an element with no connected requests, so the rule then passes.
      // Approved, closed and done all count as finished.
      var isValid = feedbackBehaviour.GetFeedbacksFromRelatedEntity(entity)
        .All(feedback => releaseBehaviour.IsInStates(feedback, feedbackBehaviour.StateApproved, feedbackBehaviour.StateClosed, feedbackBehaviour.StateDone));
      if (!isValid) {
        message = Resources.RequestsNeedToBeApprovedConstraint_Message_NonApprovedConnectedRequest;
      }
      return isValid;
    }

    #endregion
  }
}
