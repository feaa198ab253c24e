using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Diagnostics;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Kept only so that older configurations still load; creating it logs a warning.
  /// </summary>
  [Obsolete("FreezableElementsNeedToBeReleasedConstraint no longer in use")]
  public class FreezableElementsNeedToBeReleasedConstraint : TransitionConstraintBase {
    private readonly IContext _context;

    public FreezableElementsNeedToBeReleasedConstraint(IContext context, ConstraintSetting settings) {
      _context = context;
      ExternalServices.SystemEventLog.LogEvent(this, TraceEventType.Warning, 0, $"{nameof(FreezableElementsNeedToBeReleasedConstraint)} was instantiated but should no longer be in use");
    }

    /// <summary>
    /// Checks whether the given entity is matched with the Specified Conditions
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">Indicates the user who can perform the transition</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns True if the element is matched with the Conditions otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
      // The whole decision is left to the release behaviour.
      var valid = releaseBehaviour.ValidateAssociatedFreezableElements(entity);
      if (!valid) {
        message = Resources.FreezableElementsNeedToBeReleasedConstraint_Message_UnreleasedConnectedElementsExisting;
      }
      return valid;
    }
  }
}
