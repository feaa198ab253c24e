/*
 * Closes the feedback state of an entity using the note from a feedback item the user picked in a
 * dialog. CanExecute allows the action only for non-viewer users whose entity has a release cycle
 * element type in one of two assigned feedback states. The user must also be an admin or among the
 * users found for that state. Execute then copies the note onto the entity, stores it, closes the
 * feedback state and deletes the picked feedback item, all inside one transaction.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Schließt eine aktuell geöffnete Rückmeldung (Feedback) ab.
    /// </summary>
    public class FinishFeedbackAction : IViewContentAction
    {
        /// <summary>
        /// Each missing piece makes the action unavailable instead of raising an error: the
        /// selection, the context, the primary entity, the feedback or release behaviour, or the
        /// release cycle element type.
        /// </summary>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return false;
            }

            if (selection.Token.Role == Role.Viewer)
            {
                return false;
            }

            var context = selection.Token.Context;
            if (context == null)
            {
                return false;
            }

            var entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (entity == null)
            {
                return false;
            }

            var fb = context.Behaviours.FeedbackBehaviour;
            if (fb == null)
            {
                return false;
            }

            var rb = context.Behaviours.ReleaseBehaviour;
            if (rb == null)
            {
                return false;
            }

            var release = rb.GetReleaseCycleElementType(entity);
            if (release == null)
            {
                return false;
            }

            // The state attribute is named by the release cycle element type. Any state other than
            // the two handled below disables the action.
            var state = entity.GetAttributeValue<string>(release.StateAttribute);

            IEnumerable<IUser> users;

            switch (state)
            {
                case "AVTX_FEEDBACK_ASSIGNED_TO_QM":
                    users = fb.GetQualityManagers(entity);
                    break;

                case "AVTX_FEEDBACK_ASSIGNED_TO_RESP":
                    // The single responsible person, if any, is wrapped as a one-element sequence
                    // so both cases can be checked the same way.
                    users = fb.GetResponsiblePerson(entity)?.YieldThis();
                    break;

                default:
                    return false;
            }

            // Admins pass regardless of the user list. Other users must match one of the found
            // users by OriginKey.
            return UserUtility.IsAdmin(selection.Token.User) ||
                (users != null && users.Any(u => u.OriginKey == selection.Token.User.OriginKey));
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var entity = selection.FacetView.DataSource.GetProxy(selection).PrimaryEntity;
            if (entity == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
            }

            var storage = entity.Storage;
            // Only the first dialog result is used. It must resolve to a mapped feedback item,
            // otherwise an error is returned.
            var linkSelection = dialogResult.FirstOrDefault();
            var fbProxy = linkSelection?.FacetView.DataSource.GetProxy(linkSelection.Token, linkSelection.ContextKey);
            var fb = fbProxy?.GetMappedItem();
            if (fb == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
            }

            var rb = selection.Token.Context.Behaviours.ReleaseBehaviour;
            if (rb == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
            }

            var fbBehaviour = selection.Token.Context.Behaviours.FeedbackBehaviour;
            if (fbBehaviour == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);
            }

            using (var transaction = new TransactionScope(storage))
            {
                // The note is read from the picked feedback item. Without one the method returns
                // an error before Commit is reached.
                var note = fb.GetAttributeValue<string>("ATX_FEEDBACK_NOTE");
                if (string.IsNullOrWhiteSpace(note))
                {
                    return new OperationDataResult<ViewContentActionResult>(null, 
                        OperationResultType.Error, Resources.OpResult_NoDesciptionGiven);
                }

                entity.SetAttributeValue("ATX_FEEDBACK_NOTE", note);

                storage.StoreWithDependencies(entity);

                fbBehaviour.SetStateClosed(entity);

                if (fb != null)
                {
                    storage.Delete(fb.PrimaryKey);
                }

                // The note update, the state change and the deletion of the feedback item are
                // committed together. The result lists the original selection under updates.
                transaction.Commit();

                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(
                    updates: selection.YieldThis()), OperationResultType.Success, null);
            }
        }
    }
}
