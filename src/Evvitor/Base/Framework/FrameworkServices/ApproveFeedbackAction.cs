/*
 * Lets a user approve a feedback element in a two-step cycle, where the step is read from the
 * element's release-cycle state attribute. CanExecute decides who may act. In the quality-manager
 * state that is the element's quality managers, in the responsible state its responsible person,
 * and administrators in either. Execute uses the dialog's result selection and works inside one
 * transaction scope on the element's storage. It copies a non-blank feedback note onto the
 * element, moves the state on one step, deletes the dialog's result item and commits.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ApproveFeedbackAction : IViewContentAction
    {
        /// <summary>
        /// Resolved once in the constructor. Execute takes its context from here, whereas
        /// CanExecute uses the context carried by the selection's token.
        /// </summary>
        readonly IContextService _contextService;

        public ApproveFeedbackAction()
        {
            _contextService = ServiceLocator.Current.GetService<IContextService>();
        }

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
                return false;

            // Viewers are rejected before any lookup, whatever the element's state.
            if (selection.Token.Role == Role.Viewer)
                return false;
            var context = selection.Token.Context;
            if (context == null)
                return false;
            // The primary entity of the selected row's proxy is the feedback element whose state
            // is checked.
            var element = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (element == null)
                return false;
            var feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
            if (feedbackBehaviour == null)
                return false;
            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
                return false;
            var releaseCycleElementType = releaseCycleBehaviour.GetReleaseCycleElementType(element);
            if (releaseCycleElementType == null)
                return false;

            // Filled only by the two state cases below; any other state, including a missing
            // value, ends with false.
            IEnumerable<IUser> allowedUsers;
            var state = StorageUtility.GetAttributeValue<string>(element, releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture);
            switch (state)
            {
                case "AVTX_FEEDBACK_ASSIGNED_TO_QM":
                    allowedUsers = feedbackBehaviour.GetQualityManagers(element);
                    break;
                case "AVTX_FEEDBACK_ASSIGNED_TO_RESP":
                    // Wraps the single responsible person in a one-item sequence; with nobody
                    // assigned the list stays null.
                    allowedUsers = feedbackBehaviour.GetResponsiblePerson(element)?.YieldThis() ?? null;
                    break;
                default:
                    return false;
            }

            // Admins pass regardless of the lists; others pass when their origin key matches one
            // allowed user, and a null list yields false. Example: in state
            // AVTX_FEEDBACK_ASSIGNED_TO_RESP, a responsible person whose origin key equals the
            // token user's gives true.
            return UserUtility.IsAdmin(selection.Token.User) || (allowedUsers?.Any(u => u.OriginKey == selection.Token.User.OriginKey) ?? false);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var element = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (element == null)
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            var storage = element.Storage;
            var context = _contextService.Current;
            // Only the first dialog selection is used; with none, resultItem stays null, so no
            // note is copied and nothing is deleted.
            var resultSelection = dialogResult.FirstOrDefault();
            var feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;
            var releaseCycleElementType = releaseCycleBehaviour.GetReleaseCycleElementType(element);
            var resultProxy = resultSelection?.FacetView.DataSource.GetProxy(resultSelection.Token, resultSelection.ContextKey);
            var resultItem = resultProxy?.GetMappedItem();

            using (var transaction = new TransactionScope(storage))
            {
                // The note is read from the dialog's mapped item and written to the element only
                // when it has non-whitespace text, so an empty dialog field never overwrites an
                // existing note.
                var note = resultItem != null
                               ? StorageUtility.GetAttributeValue<string>((IEntity)resultItem, "ATX_FEEDBACK_NOTE", CultureInfo.InvariantCulture)
                               : null;
                if (!string.IsNullOrWhiteSpace(note))
                {
                    element.SetAttributeValue("ATX_FEEDBACK_NOTE", CultureInfo.InvariantCulture, note);
                    storage.StoreWithDependencies(element);
                }

                // The state is read after the note is stored, and each approval moves it exactly
                // one step: from the quality-manager state to the responsible state, and from
                // there to approved.
                var state = StorageUtility.GetAttributeValue<string>(element, releaseCycleElementType.StateAttribute, CultureInfo.InvariantCulture);
                switch (state)
                {
                    case "AVTX_FEEDBACK_ASSIGNED_TO_QM":
                        feedbackBehaviour.SetStateAssignedToResp(element);
                        break;
                    case "AVTX_FEEDBACK_ASSIGNED_TO_RESP":
                        feedbackBehaviour.SetStateApproved(element);
                        break;
                    default:
                        // Any other state returns an error before Commit is reached.
                        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
                }

                if (resultItem != null)
                {
                    // The dialog's result item is deleted inside the same transaction, just before
                    // Commit.
                    storage.Delete(resultItem.PrimaryKey);
                }
                transaction.Commit();
                // The original selection is returned as the changed selection.
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()),
                                                                        OperationResultType.Success);
            }
        }
    }
}
