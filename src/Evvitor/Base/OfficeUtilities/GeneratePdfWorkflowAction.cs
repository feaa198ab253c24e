/*
 * Workflow action that, when executed, hands the entity, context and user to
 * EntityHelper.CopyLinks with two fixed field names and returns that call's result as its own.
 */
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework;

namespace Evvitor.Base.OfficeUtilities
{
  public class GeneratePdfWorkflowAction: WorkflowActionBase
  {
    public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
    {
      // The parent entity and transition are not used, so CopyLinks alone decides the outcome.
      return EntityHelper.CopyLinks(entity, context, user, null, "ATX_LINKS", "ATX_VIEWER_LINKS", false);
    }
  }
}
