using System;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Passes only when the element is under version management and that management is not external.
  /// </summary>
  internal class IsUnderInternalVersionManagementConstraint : TransitionConstraintBase {
    /// <summary>
    /// contains a reference to a release behaviour instance to avoid resolving it in each call
    /// </summary>
    private readonly ReleaseCycleBehaviourBase _releaseBehaviour;


    /// <summary>
    /// Is Under Internal Version Management
    /// </summary>
    public IsUnderInternalVersionManagementConstraint(IContext context, ConstraintSetting settings) {
      _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
    }

    /// <summary>
    /// Checks whether the Given Entity is matched
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">Indicates the user who can perform the transition</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns true if the entity is under internal version management otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      // No message is ever set, so a failing check reports no reason of its own.
      return (_releaseBehaviour.IsUnderVersionManagement(entity) && !_releaseBehaviour.IsUnderExternalVersionManagement(entity));
    }
  }
}
