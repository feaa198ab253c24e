/*
 * Passes the transition when the current user is one of the users resolved from the configured
 * properties, or when admins are allowed and the user is an admin.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class UserPropertyConstraint : TransitionConstraintBase
  {
    private readonly bool _allowAdmin;
    private readonly HashSet<string> _userProperties;

    public UserPropertyConstraint(ConstraintSetting settings)
    {
      if(settings == null)
        return;

      _userProperties = settings.TryGetValue("UserProperties", out var ks)
        ? ks.SplitValueToHashSet()
        : new HashSet<string>();

      // Admins are allowed unless AllowAdmin parses as false: an absent setting or an unparsable
      // value such as "yes" both leave it true.
      _allowAdmin = !settings.TryGetValue("AllowAdmin", out ks) ||
                    !bool.TryParse(ks.Value, out var parsedAdmin)
                    || parsedAdmin;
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

      // The admin check comes first, so an allowed admin passes even when no users resolve.
      var isMatched =
        (_allowAdmin && UserUtility.IsAdmin(user)) ||
        users.Any(u => u.OriginKey == user?.OriginKey);

      if(!isMatched)
        message = Resources.UserConstraint_Message_UsersNotMatching;

      return isMatched;
    }
  }
}
