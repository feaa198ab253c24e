/*
 * Passes only when the entity carries a transition-failed record of exactly three
 * semicolon-separated parts. Its second and third parts must equal the configured source and
 * target states, and a state left unconfigured matches any value.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  public class TransitionFailedConstraint: TransitionConstraintBase {
    private readonly string _sourceState;
    private readonly string _targetState;


    /// <summary>
    /// Both states stay null here, so any three-part record matches.
    /// </summary>
    public TransitionFailedConstraint() { }

    public TransitionFailedConstraint(ConstraintSetting settings) {
      if (settings == null) { return; }

      KeyValueSetting sourceStateSetting;
      _sourceState = settings.TryGetValue("SourceState", out sourceStateSetting) ? sourceStateSetting.Value : null;

      KeyValueSetting targetStateSetting;
      _targetState = settings.TryGetValue("TargetState", out targetStateSetting) ? targetStateSetting.Value : null;
    }

    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      // A missing attribute yields the empty default, which splits into one part and fails the
      // length check. Example: "x;Draft;Released" gives values[1] "Draft" and values[2]
      // "Released", and the first part is never compared.
      var values = StorageUtility.GetAttributeValue(entity, "application/x-attribute.release-cycle.transition-failed", string.Empty).Split(';');
      if (values.Length != 3) { return false; }
      // string.Equals is ordinal and case-sensitive, so "draft" does not match "Draft".
      if (!string.IsNullOrWhiteSpace(_sourceState) && !values[1].Equals(_sourceState)) { return false; }
      if (!string.IsNullOrWhiteSpace(_targetState) && !values[2].Equals(_targetState)) { return false; }
      return true;
    }
  }
}
