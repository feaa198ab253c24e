/*
 * Passes when, for every configured user attribute, the entity's related origin keys are either
 * empty or include the current user's key; otherwise it sets the users-not-matching message. With
 * no configured attributes, All is vacuously true.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class IsCurrentUserOrEmptyConstraint : TransitionConstraintBase
  {
    private readonly HashSet<string> _userAttributes;

    public IsCurrentUserOrEmptyConstraint(ConstraintSetting settings)
    {
      _userAttributes = settings.TryGetValue("UserAttributes", out var ks)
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

      var isMatched = _userAttributes.All(a =>
      {
        var originKeys = RelatedEntitiesContext.GetOriginKeys(entity, a);
        // With a null user each key is compared against null, so only attributes with no related
        // entries pass.
        return originKeys.IsEmpty() ||
               originKeys.Any(k => k.Equals(user?.OriginKey));
      });

      if(!isMatched)
        message = Resources.UserConstraint_Message_UsersNotMatching;

      return isMatched;
    }
  }
}
