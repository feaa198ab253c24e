using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Creates a permalink for a workflow.
  /// </summary>
  public class CreatePermaLinkWorkflowAction : WorkflowActionBase
  {
    /// <summary>
    /// Executes the function given by the workflow action by doing the following steps:
    /// - Creates a permalink using the PermaLinkUtility
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="entity">The given entity.</param>
    /// <param name="parentEntity">The parent entity.</param>
    /// <param name="user">The given user.</param>
    /// <param name="transition">The transition.</param>
    /// <returns>Returns true if the action has been executed successfully, false otherwise.</returns>
    /// <seealso cref="Execute" />
    public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
    {
      // Missing inputs give false instead of an exception, unlike the other actions.
      if (context == null)
      {
        return false;
      }
      if (entity == null)
      {
        return false;
      }
      if (user == null)
      {
        return false;
      }

      ProxyBase proxy = ProxyBase.Get(context, entity);
      if (proxy == null)
      {
        return false;
      }

      // The created permalink is discarded; only the success flag is returned.
      return PermaLinkUtility.TryCreatePermaLink(proxy, out PermaLink permaLink);
    }
  }
}
