using System.Globalization;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Constraint to verify the Task is valid
  /// </summary>
  public class IsTaskValidConstraint: TransitionConstraintBase {
    /// <summary>
    /// Initializes a new instance of the IsTaskValidConstraint class
    /// </summary>
    /// <param name="settings"></param>
    public IsTaskValidConstraint(ConstraintSetting settings) { }

    #region API

    /// <summary>
    /// Checks whether the Given Entity is matched
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">Indicates the user who can perform the transition as parameter</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns true if Tasks are valid otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      if (entity == null) {
        // A null entity throws instead of failing quietly.
        throw new ParameterException("entity", nameof(this.IsMatched));
      }

      var nonDeletable = entity.GetAttribute("application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture);
      if (nonDeletable == null) {
        message = "Task is missing attributes.";
        return false;
      } else {
        message = "Task is valid.";
        return true;
      }
    }
    #endregion
  }
}
