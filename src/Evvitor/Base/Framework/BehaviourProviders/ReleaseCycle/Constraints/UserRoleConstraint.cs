using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Check whether the user has a valid role
  /// </summary>
  public class UserRoleConstraint: TransitionConstraintBase {
    private readonly Role _minRole;

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the UserRoleConstraint class
    /// </summary>
    /// <param name="settings">Settings</param>
    public UserRoleConstraint(ConstraintSetting settings) {
      KeyValueSetting setting;
      // A missing MinRole falls back to Role.Unknown. Null settings would throw here.
      _minRole = settings.TryGetValue("MinRole", out setting) ? setting.GetValue<Role>() : Role.Unknown;
    }
    #endregion

    #region ValidateUserRole

    /// <summary>
    /// To check whether the user has a valid role
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">User who has triggered the event</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns true is the user's role is valid otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = string.Empty;
      // A null user would throw here. The message is empty, not null.
      return user.IsInRole(_minRole);
    }
    #endregion
  }
}
