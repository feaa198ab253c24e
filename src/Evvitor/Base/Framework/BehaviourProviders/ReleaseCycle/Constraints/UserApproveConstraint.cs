using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Customizations;
using Evvitor.Base.Framework.Services.ContextService;


namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Validates that the users in the given attribute are allowed for approval in release process.
  /// </summary>
  public class UserApproveConstraint: TransitionConstraintBase {
    private enum Mode {
      All = 0,
      Any = 1
    }
    /// <summary>
    /// Left null when settings are null, which makes IsMatched throw.
    /// </summary>
    private HashSet<string> _attributes;
    /// <summary>
    /// A key-value pair to keep the count of approval users for specific role
    /// </summary>
    private SortedDictionary<string, int?> _userAttributesToApprovalCounts;

    /// <summary>
    /// Initializes a new instance of the UserApproveConstraint class
    /// </summary>
    /// <param name="settings"></param>
    public UserApproveConstraint(ConstraintSetting settings) {
      if (settings == null) { return; }
      KeyValueSetting setting;
      _attributes = settings.TryGetValue("UserAttributes", out setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
      // If the configured entries carry approval counts, only the attribute names are kept. The
      // counts are not used here.
      _userAttributesToApprovalCounts = UserUtility.BuildUserAttributeToApprovalCountDictionary(_attributes);
      if(_userAttributesToApprovalCounts.IsNotEmpty()) {
        _attributes = new HashSet<string>(_userAttributesToApprovalCounts.Keys);
      }
    }

    #region API

    /// <summary>
    /// This function will help to process whether the transition is matched
    /// </summary>
    /// <param name="transition">Defines the transition</param>
    /// <param name="entity">Specified Entity</param>
    /// <param name="user">User who has triggered the event</param>
    /// <param name="message">Will be used to get more information about the process and failure statement</param>
    /// <returns>Returns true if the process has completed successfully, otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      if (transition == null || entity == null || user == null) { return false; }
      var context = ServiceLocator.Current.GetService<IContextService>()?.Current;
      var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
      if (releaseBehaviour == null) {
        throw new InvalidOperationException("The release behaviour must not be null.");
      }
      var approvalUsers = UserUtility.ResolveUsers(entity, _attributes);
      var releaseRelevantAttributes =
        CustomizationUtility.GetReleaseRelevantAttributes(context, entity, _attributes.ToHashSet());
      // Every release-relevant attribute must have been set by the acting user, and every resolved
      // user must be allowed to approve. An empty list passes.
      var result = releaseRelevantAttributes.All(a => entity.GetOriginKey(a, null)?.Equals(user?.OriginKey) ?? false) && approvalUsers.All(u => releaseBehaviour.CanApprove(entity, u));
      if (!result) {
        message = Resources.UserApproveConstraint_Message_NotAllUsersCanApprove;
      }
      return result;
    }
    #endregion
  }
}
