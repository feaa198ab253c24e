/*
 * Release-cycle action for the approved transition. After checking its arguments, it reads an
 * origin key from the entity's task-related-entity attribute, loads the entity with that key from
 * the same storage, and runs the release behaviour's automatic transitions on that loaded entity
 * rather than on the one passed in.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    /// <summary>
    /// <see cref="WorkflowActionBase"/> for transition to approved state.
    /// </summary>
    public class ToApprovedAction : WorkflowActionBase
    {
        /// <inheritdoc />
        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            // Only context, entity and user are checked; parentEntity and transition may be null.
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

            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;
            var taskBehaviour = context.Behaviours.TaskBehaviour;
            var approvalOriginKey = RelatedEntitiesContext.GetOriginKey(entity, taskBehaviour.AttributeRelatedEntity);
            var approvalEntity = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, approvalOriginKey);
            // No entity has that origin key, so the action fails without running any transitions.
            if (approvalEntity == null)
            {
                return false;
            }

            // The automatic transitions run on the related entity, not on the entity being
            // approved.
            releaseCycleBehaviour.ExecuteAutoTransitions(approvalEntity);
            return true;
        }
    }
}
