using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// This will verify if master is released or not
  /// </summary>
  public class MasterIsReleasedConstraint: TransitionConstraintBase {
    /// <summary>
    /// This is used to verify whether the element is matched with the given function conditions
    /// </summary>
    /// <param name="transition">Indicates the transition of the system</param>
    /// <param name="entity">Specified Entity</param>
    /// <param name="user">Indicates the user</param>
    /// <param name="message">Will be used to hold the message which wants to display</param>
    /// <returns>Returns true if a released master exists or no check is needed otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      // A null entity passes, along with elements that have no element type, no variant support or
      // no source variant.
      if (entity == null) { return true; }

      var cs = ServiceLocator.Current.GetService<IContextService>();
      var context = cs.Current;
      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
      var ret = releaseBehaviour.GetReleaseCycleElementType(entity);
      //Return true if RCET is not matched.
      if (ret == null) { return true; }
      if (!ret.SupportsVariants) { return true; }

      var master = releaseBehaviour.GetSourceVariant(entity);
      //Return true if master is not matched.
      if (master == null) { return true; }
      // Uses the current role and the acting user, so whether a released master is found can
      // depend on who asks.
      var lastReleased = releaseBehaviour.GetLastReleasedMaster(context, entity, cs.CurrentRole, user);
      var isValid = lastReleased != null;
      if (!isValid) {
        // This message is shown as-is to the user.
        message = "TODO: There is no released master element.";
      }
      return isValid;
    }
  }
}
