using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Copies the entity given to the workflow action.
  /// </summary>
 /// <seealso cref="WorkflowActionBase" />
  public class CreateNewVersionAction : WorkflowActionBase
  {
    /// <summary>
    /// Executes the function given as workflow action by doing the following steps:
    /// 1. Create a copy of the Entity
    /// 2. Execute the auto transitions of the new version
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="entity">The given entity.</param>
    /// <param name="parentEntity">The parent entity.</param>
    /// <param name="user">The given user.</param>
    /// <param name="transition">The transition.</param>
    /// <returns>Returns true if the action has been executed successfully, false otherwise.</returns>
    /// <exception cref="ParameterException">
    /// entity
    /// or
    /// user
    /// or
    /// context
    /// </exception>
    /// <seealso cref="Execute" />
    public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
    {
      if (context == null)
      {
        throw new ParameterException(nameof(context), nameof(Execute));
      }
      if (entity == null)
      {
        throw new ParameterException(nameof(entity), nameof(Execute));
      }
      if (user == null)
      {
        throw new ParameterException(nameof(user), nameof(Execute));
      }

      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
      // When no new version may be created, the action returns false and creates nothing.
      if (releaseBehaviour.CanCreateNewVersion(entity))
      {
        ProxyBase proxy = ProxyBase.Get(context, entity);

        var proxyFacet = context.Rules.Facets[proxy.FacetType.Name];
        // The copy is made with Editor rights on behalf of the storage's current user, using the
        // proxy's facet and default view.
        var token = new ContextToken(context, Role.Editor, context.Storage.CurrentUserEntity, proxyFacet, proxy.ElementType.DefaultView);

        var releaseCycleCopy = releaseBehaviour.CreateNewVersion(token, proxy);

        // New version should again be under auto-transitions
        releaseBehaviour.ExecuteAutoTransitions(releaseCycleCopy.PrimaryEntity);

        return true;
      }

      return false;
    }
  }
}
