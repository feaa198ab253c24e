/*
 * Allows a transition only when it returns the entity to the state it held just before its current
 * one, as recorded in the release-cycle diagram. It finds the last state-event shape whose item ID
 * equals the transition's source state, takes that shape's predecessor, and requires the
 * predecessor's ID to equal the target state. Entities without a release-cycle element type pass.
 */
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class WasInTargetStateImmediatelyBeforeConstraint : TransitionConstraintBase
  {
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user,
      out string message)
    {
      message = null;
      if(entity == null)
        return false;

      if(transition == null)
        return false;

      var contextService = ServiceLocator.Current.GetService<Services.ContextService.IContextService>();
      var context = contextService.Current;
      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;

      if(releaseBehaviour.GetReleaseCycleElementType(entity) == null)//MV or Item without RC
        return true;

      // An entity that has an element type but no diagram fails.
      if(!entity.TryGetReleaseCycleDiagram(out var releaseCycleDiagram))
        return false;

      var stateEventShapes = releaseCycleDiagram.GetStateEventShapes().ToList();

      // LastOrDefault picks the last matching shape in list order when the source state appears
      // several times.
      var currentShape = stateEventShapes.LastOrDefault(s =>
        s.Item != null && s.Item.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture) == transition.SourceState);

      if(currentShape == null)
        return false;

      var predecessorShape =
        releaseCycleDiagram.GetPredecessorStateEventShapeFromEventShape(currentShape);

      if(predecessorShape == null || predecessorShape.Item == null)
        return false;

      // Example: with states visited A then B, a transition from B to A finds A as the predecessor
      // and passes, while one from B to C fails.
      if(predecessorShape.Item.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture) != transition.TargetState)
        return false;

      return true;
    }
  }
}
