/*
 * Pushes AI feedback proposals as new actions for a named main or sub process, then removes the
 * proposal items. The private CanExecute both gates the action and produces the base proxy and
 * detail-view context token that Execute reuses. Execute resolves one proxy per dialog selection
 * and pushes each through ActionHandlingUtilities. Only after every push succeeds does it delete
 * the matching proposal items inside a transaction. The first failed or throwing push ends
 * execution with a dialog warning, leaving later proposals unpushed and every item still in
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.IdentityModel.Tokens;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.AzureServiceBus;
using Evvitor.Base.Framework.Services.OpenAiService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class FeedbackProposalsAction : IViewContentAction
  {
    /// <summary>
    /// Stays null when the locator has no OpenAI service registered, and CanExecute then reports
    /// false for every selection.
    /// </summary>
    private readonly IOpenAiService? _openAiService;

    public FeedbackProposalsAction()
    {
      _openAiService = ServiceLocator.Current.GetService<IOpenAiService>();
    }

    public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
    {
      return CanExecute(selection, out _, out _);
    }

    public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection,
      IEnumerable<FacetViewSelection> dialogResult)
    {
      if (!CanExecute(selection, out var baseProxy, out var token))
      {
        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
      }

      // Dialog selections whose data source returns no proxy are dropped. A null dialogResult
      // leaves configurations null, which the empty check below also catches.
      var configurations = dialogResult?.Select(x => x.FacetView.DataSource.GetProxy(x)).ExcludeNullValues().ToList();

      if (configurations.IsNullOrEmpty())
      {
        return new OperationDataResult<ViewContentActionResult>(new(), OperationResultType.Error);
      }

      // Proposal items are the IItem entities of type OTX_AI_FEEDBACK_PROPOSAL whose
      // element-proposals attribute equals the base proxy's origin key. They are read with
      // OpenElement permission.
      var feedbackItems = selection.Token.Context.Storage.FindEntities(selection.FacetView.OrderBy,
        -1,
        StorageUtility.YieldThis(typeof(IItem)),
        StorageUtility.YieldThis("OTX_AI_FEEDBACK_PROPOSAL"),
        new ViewAttributeFilter("application/x-attribute.ai-element-proposals", baseProxy.OriginKey,
          ViewAttributeFilter.ViewAttributeFilterOperator.Equals), contextToken: selection.Token,
        lastVersionStrategy: Framework.Storage.LastVersionStrategy.DetectFromRole,
        permissionType: PermissionType.OpenElement);

      foreach (var configuration in configurations)
      {
        try
        {
          // Result blocks until the push completes. A non-success result becomes a Warning that
          // carries the push's message and is shown as a dialog.
          var actionHandlingResult =
            ActionHandlingUtilities.PushNewAction(token, configuration, baseProxy).Result;
          if (actionHandlingResult.Type != OperationResultType.Success)
          {
            return
              new OperationDataResult<ViewContentActionResult>(
                new(null, null, null, null, false, null, false, false, null),
                OperationResultType.Warning).SetMessage(actionHandlingResult.Message).SetOutput(
                OperationResultOutput.Dialog);
          }
        }
        catch (Exception e)
        {
          LoggingUtility.LogError(selection.Token.Context.EventLog, 0,
            $"FeedbackProposalsAction: Could not push action for proposal with originKey: {configuration.OriginKey}.");
          LoggingUtility.LogException(e);
          return new OperationDataResult<ViewContentActionResult>(
              new(null, null, null, null, false, null, false, false, null),
              OperationResultType.Warning).SetMessage(Resources.OpResult_ExceptionOccured)
            .SetOutput(OperationResultOutput.Dialog);
        }
      }

      using (var transaction = new TransactionScope(selection.Token.Context.Storage))
      {
        // Deletion is reached only once every configuration was pushed, and the transaction
        // commits only if Delete returns without throwing.
        token.Context.Storage.Delete(feedbackItems);

        transaction.Commit();
      }

      return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Success);
    }

    private bool CanExecute(FacetViewSelection selection, out ProxyBase baseProxy, out ContextToken token)
    {
      // The out parameters are cleared first so that every early return below leaves them
      // assigned.
      baseProxy = null;
      token = null;

      if (_openAiService == null)
        return false;

      if (selection == null)
        return false;

      if (selection.Token.Role == Role.Viewer)
        return false;

      baseProxy = selection.FacetView.DataSource.GetProxy(selection);

      if (baseProxy == null)
        return false;

      // The token is first extended with the proxy's filters and then turned into a detail-view
      // token over those filters. Execute uses it when pushing actions.
      token = ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, baseProxy);
      token = ContextToken.CreateDetailViewContextToken(token, token.Filters);

      var requiredEntityTypes = new string[] { "MTX_SUB_PROCESS", "MTX_MAIN_PROCESS" };

      if (!baseProxy.PrimaryEntityType.Key.In(requiredEntityTypes))
        return false;

      // The name is read in the current UI culture, so a process that has a name only in another
      // culture is rejected.
      var hasName = !string.IsNullOrWhiteSpace(
        baseProxy.PrimaryEntity.GetAttributeValue<string>("AT_NAME", CultureInfo.CurrentUICulture));
      if (!hasName)
        return false;

      return true;
    }
  }
}
