using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Customizations;
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class UserApprovePropertyConstraint : TransitionConstraintBase
  {
    private readonly HashSet<string> _properties;

    public UserApprovePropertyConstraint(ConstraintSetting settings)
    {
      if(settings == null)
        return;

      _properties = settings.TryGetValue("UserProperties", out var ks)
        ? ks.SplitValueToHashSet()
        : new HashSet<string>();
    }

    protected override bool IsMatched(
      ReleaseCycleTransition transition,
      IEntity entity,
      IUser user,
      out string message)
    {
      message = null;

      // A null transition, entity or user each fail without a message.
      if(transition == null)
        return false;

      if(entity == null)
        return false;

      if(user == null)
        return false;

      var context = (entity.Storage as ApplicationLayerStorage)?.Context;

      context ??= ServiceLocator.Current.GetService<IContextService>()?.Current;

      if(context == null)
        return false;

      var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;

      if(releaseBehaviour == null)
        throw new InvalidOperationException("The release behaviour must not be null.");

      var relevantUsers = UserUtility.ResolveUsers(
        entity,
        _properties,
        user,
        out var unresolvedUserAttributes);

      // ToHashSet gives the customization call its own copy of the property set.
      var relevantUserAttributes = CustomizationUtility.GetReleaseRelevantProperties(
        context,
        entity,
        _properties.ToHashSet());

      foreach(var userAttribute in relevantUserAttributes)
      {
        var users = UserUtility.ResolveUsers(
          entity,
          userAttribute.YieldThis(),
          user,
          out var unavailableUserAttributes).ToList();

        // Together these mean an attribute reported as unavailable fails unless the current user
        // is among its resolved users.
        if(unavailableUserAttributes.Contains(userAttribute) && users.IsEmpty())
          return false;

        if(unavailableUserAttributes.Contains(userAttribute) && !users.Contains(user))
          return false;
      }

      // Failures above return without a message; only a refused CanApprove sets one, and no
      // resolved users passes vacuously.
      var usersAreApproving = relevantUsers.All(u => releaseBehaviour.CanApprove(entity, u));

      if(!usersAreApproving)
        message = Resources.UserApproveConstraint_Message_NotAllUsersCanApprove;

      return usersAreApproving;
    }
  }
}
