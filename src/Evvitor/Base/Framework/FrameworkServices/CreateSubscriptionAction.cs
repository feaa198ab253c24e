/*
 * Turns a facet-view selection into a subscription request. Execute loads the dialog's
 * configuration entity and collects element ids, from the selected items or, when no keys are
 * selected, from the selection's context entity. It then sends those ids with the configured
 * subscription groups to the subscription service. A missing configuration, an empty id list or a
 * false service result all end as an Error result with no payload.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.SubscriptionService;
using Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests;
using System.Threading.Tasks;
using System.Web;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class CreateSubscriptionAction : IViewContentAction
  {
    private readonly ISubscriptionService _subscriptionService;

    /// <summary>
    /// The subscription service is resolved from the service locator once, when the action is
    /// created.
    /// </summary>
    public CreateSubscriptionAction() => _subscriptionService = ServiceLocator.Current.GetService<ISubscriptionService>();

    /// <summary>
    /// Only a non-null selection with its selection flag set can run; Execute does not repeat this
    /// check itself.
    /// </summary>
    public OperationDataResult<bool> CanExecute(FacetViewSelection selection) =>
      selection != null && selection.IsSelectionSet;

    public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
    {
      IContext context = selection.Token.Context;

      // Only the first dialog selection serves as the configuration, and any further dialog
      // results are ignored.
      bool result = AddToSubscriptions(context, selection, dialogResult.FirstOrDefault());
      if (!result)
        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

      return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Success);
    }

    private bool AddToSubscriptions(IContext context, 
      FacetViewSelection selection, 
      FacetViewSelection? dialogResult)
    {
      var releaseBehaviour = context.Behaviours.ReleaseBehaviour;

      // get the configured target usergroups of the action
      if(!selection.Token.Context.Storage.TryLoadByOriginKey(dialogResult?.ContextKey, out IEntity configuration))
        return false;

      // build the element list of the action (if the selection is set, the selected items are used, else the refinement's target)
      List<string> elementIds = new List<string>();
      // Keys that fail to load or give a blank id are skipped without error, so the remaining
      // valid items in a partial selection are still subscribed.
      if (selection.SelectionKeys.Any())
      {
        foreach (var selectedKey in selection.SelectionKeys)
        {
          if (context.Storage.TryLoadByOriginKey(selectedKey, out IEntity element)
            && TryGetValidElementId(releaseBehaviour, element, out var elementId))
          {
            elementIds.Add(elementId);
          }
        }
      }
      else
      {
        if (context.Storage.TryLoadByOriginKey(selection.ContextKey, out IEntity element)
            && TryGetValidElementId(releaseBehaviour, element, out var elementId))
        {
          elementIds.Add(elementId);
        }
      }

      if(!elementIds.Any())
        return false;

      // build the subscription request
      var requestBody = new AddSubscriptionsRequestBody()
      {
        ElementIds = elementIds,
        SubscriptionGroupIds = configuration.GetAttributeValue<IEnumerable<string>>("ATX_SUBSCRIPTION_GROUPS", null)
      };

      // execute the backend request
      var httpContext = HttpContext.Current;
      // The async service call runs as a thread-pool task and the caller blocks on Result.
      // HttpContext.Current is captured beforehand and set inside the task because that thread
      // does not carry the request's context.
      return Task.Run(async () =>
      {
        HttpContext.Current = httpContext;

        return await _subscriptionService.AddSubscription(context, requestBody);
      }).Result;
    }

    private bool TryGetValidElementId(ReleaseCycleBehaviourBase releaseBehaviour, IEntity entity, out string elementId)
    {
      // An entity whose release behaviour reports an element container yields the container's
      // origin key; any other entity yields its own origin key. A blank key rejects the entity.
      elementId = releaseBehaviour.HasElementContainer(entity) ? 
        releaseBehaviour.GetElementContainerOriginKey(entity) : entity.OriginKey;
      return !string.IsNullOrWhiteSpace(elementId);
    }
  }
}
