/*
 * Decides whether the user may approve a release-cycle entity and, if so, marks it approved.
 * CanExecute runs a chain of checks, and any failure returns false: a non-viewer token, a context,
 * a primary entity, both task and release behaviours, an on-approved task type attribute, the
 * to-do state, and the user being an approver who is also the assignee. Execute repeats none of
 * these checks except the entity lookup, so it should only be called after CanExecute has returned
 * true.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using global::Evvitor.Base.Framework.FrameworkServices.Configuration;
    using global::Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
    using global::Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using global::Evvitor.Base.Framework.FrameworkServices.Utilities;
    using global::Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Defines the accept release view content action.
    /// </summary>
    /// <seealso cref="IViewContentAction"/>
    public class AcceptReleaseAction : IViewContentAction
    {
        internal const string APPROVER_ADD_USER_GROUPS_ATTRIBUTE = "ATX_RELEASE_CYCLE_ADD_APPROVER_USER_GROUPS";

        /// <summary>
        /// The user group key of the additional approvers.
        /// </summary>
        internal const string APPROVER_USER_GROUP_KEY = "AdditionalApprovers";

        internal const string QUALITY_MANAGER_ADD_USERS_ATTRIBUTE = "ATX_RELEASE_CYCLE_ADD_QUALITY_MANAGER_USERS";

        /// <summary>
        /// The user group key of the quality managers.
        /// </summary>
        internal const string QUALITY_MANAGER_USER_GROUP_KEY = "QualityManager";

        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection is null)
            {
                // A plain bool converts implicitly to OperationDataResult<bool>, so each early
                // exit reports "not executable" rather than an error.
                return false;
            }

            if (selection.Token.Role is Role.Viewer)
            {
                return false;
            }

            var context = selection.Token.Context;
            if (context is null)
            {
                return false;
            }

            var entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (entity is null)
            {
                return false;
            }

            var taskBehaviour = context.Behaviours.TaskBehaviour;
            if (taskBehaviour is null)
            {
                return false;
            }

            var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour is null)
            {
                return false;
            }

            // The entity must have a non-blank value in this attribute, read with the invariant
            // culture; without it the action is unavailable.
            if (string.IsNullOrWhiteSpace(StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.release-cycle.on-approved-task-type", System.Globalization.CultureInfo.InvariantCulture)))
            {
                return false;
            }

            var currentElementType = releaseBehaviour.GetReleaseCycleElementType(entity);
            // The state is read from the attribute that the entity's release-cycle element type
            // names, and falls back to the empty string when there is no element type.
            var currentState = currentElementType != null ? StorageUtility.GetAttributeValue<string>(entity, currentElementType.StateAttribute) : string.Empty;
            if (!taskBehaviour.StateToDo.Equals(currentState))
            {
                return false;
            }

            // Compares the origin key of the entity's assigned-to user with the current user's, so
            // approvers can accept only entities assigned to themselves.
            var originKey = RelatedEntitiesContext.GetOriginKey(entity, taskBehaviour.AttributeAssignedTo);
            var user = selection.Token.User;
            var userOriginKey = user.OriginKey;
            return UserUtility.IsInRole(user, Role.Approver) && originKey == userOriginKey;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, System.Collections.Generic.IEnumerable<FacetViewSelection> dialogResult)
        {
            var entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (entity is null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            // Token.Context and its TaskBehaviour are dereferenced directly here, since CanExecute
            // has already confirmed that both exist.
            selection.Token.Context.Behaviours.TaskBehaviour.SetStateApproved(entity);

            // The only update reported is the incoming selection itself, wrapped as a single-item
            // sequence.
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(updates: StorageUtility.YieldThis(selection)),
                OperationResultType.Success, null);
        }
    }
}
