using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// The target entity must have an attribute with a specific value
  /// </summary>
  public class HasAttributeValueOnFeedbackRelatedEntityConstraint : HasAttributeValueConstraint {
    /// <summary>
    /// The constructure of the constraint
    /// </summary>
    /// <param name="settings">The configuration settings</param>
    public HasAttributeValueOnFeedbackRelatedEntityConstraint(ConstraintSetting settings) : base(settings) {
    }

    /// <summary>
    /// A non-item entity resolves to null, which the base class handles.
    /// </summary>
    protected override IEntity ResolveEntity(IContext context, IEntity entity) {
      return (entity is IItem item) ? context.Behaviours.FeedbackBehaviour.GetRelatedEntityFromFeedback(item) : null;      
    }
  }
}
