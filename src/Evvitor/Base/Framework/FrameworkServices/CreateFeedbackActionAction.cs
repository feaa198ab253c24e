/*
 * Validates a feedback entry entered in a dialog, publishes it as a new action, and then removes
 * the dialog's proxy from its data source. CanExecute only checks that the selection resolves to a
 * primary entity whose element type the rule set recognises. Execute takes the first dialog
 * selection and builds an extended-filter token for it. It then checks mandatory fields and the
 * plain-text length of the description; each failed check returns a Warning shown as a dialog. The
 * action push runs synchronously, and any failure or exception also returns a dialog Warning. Only
 * after a successful push is the proxy removed, and the method returns Success with null data.
 */
using Evvitor.Base.Framework.Services.AzureServiceBus;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// A more strictly validated version of createaction action.
    /// </summary>
    public class CreateFeedbackActionAction : ValidatingViewContentActionBase, ILongRunningAction
    {
        /// <summary>
        /// Attribute key used to read the feedback description text from the dialog proxy's primary
        /// entity.
        /// </summary>
        private const string FEEDBACK_DESC = "ATX_FEEDBACK_ACTION_DESC";
        /// <summary>
        /// Localization key for the warning shown when the description exceeds MAX_MESSAGE_SIZE.
        /// </summary>
        private const string MAX_DESCRIPTION_SIZE_HINT_TEXT_KEY = "MaxDiscriptionSizeHint";
        /// <summary>
        /// Limit on plain-text characters. HTML is stripped before counting, so markup does not
        /// count: a 2100-character HTML description that reduces to 1800 characters of text passes.
        /// </summary>
        private const int MAX_MESSAGE_SIZE = 2000;

        #region Construction
        /// <summary>
        /// Creates an instance of the <see cref="CreateFeedbackActionAction"/> class.
        /// </summary>
        public CreateFeedbackActionAction()
        {
        }
        #endregion

        /// <summary>
        /// Checks if the action/command can be executed for the given selection.
        /// </summary>
        /// <param name="selection">A data selection containing facet view and proxy for the selected element.</param>
        /// <returns>True if the action can be executed, false otherwise.</returns>
        public override OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection yields false rather than an exception.
            if (selection == null)
            {
                return false;
            }
            var dataSource = selection.FacetView.DataSource;

            // validate whether the given selection can be taken action on (based on actions allowed on type)
            var primaryEntity = dataSource.GetProxy(selection)?.PrimaryEntity;
            if (primaryEntity == null)
            {
                return false;
            }
            // An entity whose type the rule set cannot resolve is rejected, even though it has a
            // proxy.
            var elementType = selection.Token.Context.RuleSet.GetElementType(primaryEntity);
            if (elementType == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Executes the action/command for the given selection.
        /// </summary>
        /// <param name="selection">The facet view with its proxy selected.</param>
        /// <param name="dialogResult">The current selection.</param>
        /// <returns>The action result, if any.</returns>
        public override OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // A null dialog result is an Error, unlike validation failures further down, which
            // return Warnings.
            if (dialogResult == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    data: new ViewContentActionResult(), type: OperationResultType.Error);
            }
            // Only the first dialog selection is used. An empty sequence gives null here, so proxy
            // is null and the method returns an Error.
            var facetViewSelection = dialogResult.FirstOrDefault();
            var proxy = facetViewSelection?.FacetView.DataSource.GetProxy(facetViewSelection);
            if (proxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    data: new ViewContentActionResult(), type: OperationResultType.Error);
            }

            // The token is extended with the proxy's filters, so the property lookup and the push
            // both see this specific entity.
            var token = ContextToken.CreateContextTokenWithExtendedFilters(facetViewSelection.Token, proxy);
            // Keys are GroupItems compared by Key, ignoring case. ToDictionary throws if two
            // properties have keys that differ only in case.
            var allProperties = facetViewSelection.FacetView.DataSource.GetProperties(token).ToDictionary(p => p.GroupItem, p => p,
                GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase));

            // The mandatory-field check runs before the length check, so missing fields are
            // reported first. The Warning goes to a dialog so the user can correct the entry and
            // retry.
            if (!AllMandatoryFieldsFilled(proxy, token, allProperties))
            {
                return OperationResultUtility.SetOutput(OperationResultUtility.SetMessage(new OperationDataResult<ViewContentActionResult>(
                    data: new ViewContentActionResult(), type: OperationResultType.Warning),
                    FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(MISSING_MANDATORY_HINT_TEXT_KEY.AsLocalizable(), proxy.Context.Storage)),
                    OperationResultOutput.Dialog);
            }
            var description = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, FEEDBACK_DESC);
            // An empty or whitespace-only description skips the length check entirely. Count()
            // counts characters of the plain-text string.
            if (!string.IsNullOrWhiteSpace(description) &&
                HtmlUtility.HtmlToPlainText(description).Count() > MAX_MESSAGE_SIZE)
            {
                return OperationResultUtility.SetOutput(OperationResultUtility.SetMessage(new OperationDataResult<ViewContentActionResult>(
                    data: new ViewContentActionResult(), type: OperationResultType.Warning),
                    FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(MAX_DESCRIPTION_SIZE_HINT_TEXT_KEY.AsLocalizable(), proxy.Context.Storage)),
                    OperationResultOutput.Dialog);
            }
            
            // The proxy of the original selection, not the dialog's, is passed to the push as a
            // second argument.
            var selectedProxy = selection.FacetView.DataSource.GetProxy(selection);

            // Publish at first
            try
            {
                // .Result blocks until the push finishes. A faulted task surfaces as an exception
                // here and is handled by the catch below.
                var actionPushResult = ActionHandlingUtilities.PushNewAction(facetViewSelection.Token, proxy, selectedProxy).Result;
                // Any result other than Success, including a Warning, stops the action, and the
                // push's own message is shown to the user.
                if (actionPushResult.Type != OperationResultType.Success)
                {
                    return OperationResultUtility.SetOutput(OperationResultUtility.SetMessage(new OperationDataResult<ViewContentActionResult>(
                        data: new ViewContentActionResult(), type: OperationResultType.Warning),
                        actionPushResult.Message),
                        OperationResultOutput.Dialog);
                }
            }
            catch (Exception e)
            {
                // Logs the selection's context key and then the exception, and replies with a
                // generic localized message instead of the exception text.
                LoggingUtility.LogError(selection.Token.Context.EventLog, 0, "CreateFeedbackActionAction: Could not push action for " + selection.ContextKey + ".");
                LoggingUtility.LogException(e, 0);
                return OperationResultUtility.SetOutput(OperationResultUtility.SetMessage(new OperationDataResult<ViewContentActionResult>(
                        data: new ViewContentActionResult(), type: OperationResultType.Warning),
                        Resources.OpResult_ExceptionOccured),
                        OperationResultOutput.Dialog);
            }

            // Removal happens only after a successful push. If the data source refuses removal,
            // the proxy stays, but the result is still Success.
            if (facetViewSelection.FacetView.DataSource.CanRemove(facetViewSelection.Token, proxy))
            {
                facetViewSelection.FacetView.DataSource.Remove(facetViewSelection.Token, proxy);
            }
            return new OperationDataResult<ViewContentActionResult>(
                data: null, type: OperationResultType.Success);
        }
    }
}
