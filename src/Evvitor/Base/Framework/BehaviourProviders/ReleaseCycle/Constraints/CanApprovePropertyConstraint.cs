/*
 * Passes a transition only if every user resolved from the configured user properties is allowed
 * to approve the entity by the release behaviour. The constructor narrows the property set to the
 * keys of the approval-count dictionary when one is built. IsMatched finds a context from the
 * entity's storage or the ambient context service, resolves the approvers and checks each with
 * CanApprove, setting a resource message when none resolve or any is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class CanApprovePropertyConstraint : TransitionConstraintBase
  {
    private readonly HashSet<string> _userAttributes;

    public CanApprovePropertyConstraint(ConstraintSetting settings)
    {
      if(settings == null)
        return;

      _userAttributes = settings.TryGetValue("UserProperties", out var ks)
        ? ks.SplitValueToHashSet()
        : new HashSet<string>();

      // Only the keys are kept; the counts themselves play no part in this constraint.
      var userAttributesByApprovalCounts =
        UserUtility.BuildUserAttributeToApprovalCountDictionary(_userAttributes);

      if(userAttributesByApprovalCounts.IsNotEmpty())
        _userAttributes = new HashSet<string>(userAttributesByApprovalCounts.Keys);
    }

    protected override bool IsMatched(
      ReleaseCycleTransition transition,
      IEntity entity,
      IUser user,
      out string message)
    {
      message = null;

      if(transition == null)
        throw new ParameterException(nameof(transition), nameof(IsMatched));

      if(entity == null)
        throw new ParameterException(nameof(entity), nameof(IsMatched));

      var context = (entity.Storage as ApplicationLayerStorage)?.Context;

      // Falls back to the ambient current context when the entity's storage is not
      // application-layer storage or carries no context.
      context ??= ServiceLocator.Current.GetService<IContextService>()?.Current;

      if(context == null)
        return false;

      var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;

      if(releaseBehaviour == null)
        throw new InvalidOperationException("The releaseBehaviour was null.");

      var approvers = UserUtility.ResolveUsers(
        entity,
        _userAttributes,
        user,
        out var unresolvedUserAttributes);

      // An empty approver set fails here rather than passing vacuously through All below.
      if(!approvers.Any())
      {
        message = Resources.CanApproveConstraint_Message_InvalidApproversExisting;
        return false;
      }

      var allUsersCanApprove = approvers.All(a => releaseBehaviour.CanApprove(entity, a));

      if(!allUsersCanApprove)
        message = Resources.CanApproveConstraint_Message_NotAllUsersAllowedForApproval;

      return allUsersCanApprove;
    }
  }
}
