/*
 * Passes a transition only when the entity has a release-cycle element type and, for each
 * container kind that type declares, the entity actually has that container; a missing release
 * behaviour or element type fails.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class HasValidContainerConstraint : TransitionConstraintBase
  {
    private readonly IContext _context;

    public HasValidContainerConstraint(IContext context, ConstraintSetting settings)
    {
      _context = context;
    }

    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user,
      out string message)
    {
      message = null;

      var behaviour = _context.Behaviours.ReleaseBehaviour;
      if(behaviour == null)
        return false;

      var releaseCycleElementType = behaviour.GetReleaseCycleElementType(entity);

      if(releaseCycleElementType == null)
        return false;

      // Each clause is true when the type lacks that container type, so a type with only an
      // element container type passes as long as GetElementContainer returns non-null.
      return (!releaseCycleElementType.HasElementContainerType || behaviour.GetElementContainer(entity) != null)
             && (!releaseCycleElementType.HasVersionContainerType || behaviour.GetVersionContainer(entity) != null);
    }
  }
}
