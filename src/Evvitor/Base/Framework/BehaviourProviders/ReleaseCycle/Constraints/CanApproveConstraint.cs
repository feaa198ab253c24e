using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;


namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Class to check if the users in the user attribute can approve the transition.
  /// </summary>
  public class CanApproveConstraint: TransitionConstraintBase {
    /// <summary>
    /// Left null when settings are null.
    /// </summary>
    private HashSet<string> _userAttributes;

    /// <summary>
    /// The constructor where the class variables will be initialized.
    /// </summary>
    /// <param name="settings">Configuration data</param>
    public CanApproveConstraint(ConstraintSetting settings) {
      if (settings == null) { return; }
      KeyValueSetting setting;
      _userAttributes = settings.TryGetValue("UserAttributes", out setting) ? setting.SplitValueToHashSet() : new HashSet<string>();

      SortedDictionary<string, int?> userAttributeToApprovalCountDictionary = UserUtility.BuildUserAttributeToApprovalCountDictionary(_userAttributes);
      // Approval counts are dropped here; only the attribute names are checked.
      if(userAttributeToApprovalCountDictionary.IsNotEmpty()) {
        _userAttributes = new HashSet<string>(userAttributeToApprovalCountDictionary.Keys);
      }

    }

    /// <summary>
    /// Will check if the users in the user attributes list can approve the transition, and complete the transition
    /// </summary>
    /// <param name="transition">contains all the transition </param>
    /// <param name="entity">the hub element</param>
    /// <param name="user">the doing user</param>
    /// <param name="message">return an error message if the number of approver users does not match the num in the list</param>
    /// <returns>returns if the users in the user attribute can approve the transition</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      #region Check input
      if (transition == null) { throw new ParameterException(nameof(transition), nameof(this.IsMatched)); }
      if (entity == null) { throw new ParameterException(nameof(entity), nameof(this.IsMatched)); }
      #endregion

      var context = (entity.Storage as ApplicationLayerStorage)?.Context
                    ?? ServiceLocator.Current.GetService<IContextService>()?.Current;
      if (context == null) { return false; }
      var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
      if (releaseBehaviour == null) { throw new System.InvalidOperationException("The releaseBehaviour was null."); }

      var users = UserUtility.ResolveUsers(entity, _userAttributes);
      // A user who cannot be resolved blocks the change with its own message, before the approval
      // check runs.
      if (users.Any(a => a == null)) {
        message = Resources.CanApproveConstraint_Message_InvalidApproversExisting;
        return false;
      }
      // If no users are resolved, All() passes.
      var result = users.All(u => releaseBehaviour.CanApprove(entity, u));
      if (!result) {
        message = Resources.CanApproveConstraint_Message_NotAllUsersAllowedForApproval;
      } 
      return result;
    }
  }
}
