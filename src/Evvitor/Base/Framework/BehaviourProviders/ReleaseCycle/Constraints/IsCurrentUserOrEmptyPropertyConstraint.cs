/*
 * Resolves users from all configured properties together and passes when none resolve or any of
 * them is the current user, compared by origin key. Because the users are pooled, one matching
 * property is enough even if another names different users.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class IsCurrentUserOrEmptyPropertyConstraint : TransitionConstraintBase
  {
    private readonly HashSet<string> _userProperties;

    public IsCurrentUserOrEmptyPropertyConstraint(ConstraintSetting settings)
    {
      _userProperties = settings.TryGetValue("UserProperties", out var ks)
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

      var users = UserUtility.ResolveUsers(
        entity,
        _userProperties,
        user,
        out var unresolvedUserAttributes);

      var isMatched =
        users.IsEmpty() ||
        users.Any(u => u.OriginKey.Equals(user?.OriginKey));

      if(!isMatched)
        message = Resources.UserConstraint_Message_UsersNotMatching;

      return isMatched;
    }
  }
}
