/*
 * Handles rejection of a task. It finds the entity the task relates to, optionally closes that
 * entity's other open tasks as rejected, and then lets the release behaviour run its automatic
 * transitions on it. It returns false when the release or task behaviour is missing or when the
 * related entity cannot be loaded.
 */
using System.Globalization;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class ToRejectedAction : WorkflowActionBase
    {
        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException(nameof(context), nameof(Execute));
            if (entity == null) throw new ParameterException(nameof(entity), nameof(Execute));
            if (user == null) throw new ParameterException(nameof(user), nameof(Execute));

            if (context.Behaviours.ReleaseBehaviour == null ||
                context.Behaviours.TaskBehaviour == null)
            {
                return false;
            }

            var taskBehavior = context.Behaviours.TaskBehaviour;
            var releaseBehavior = context.Behaviours.ReleaseBehaviour;

            var taskRelatedKey = RelatedEntitiesContext.GetOriginKey(entity, taskBehavior.AttributeRelatedEntity);
            var taskRelatedEntity = context.Storage.LoadByOriginKey<IEntity>(taskRelatedKey);
            if (taskRelatedEntity == null)
            {
                return false;
            }

            // The flag is read with the invariant culture. When it is false, open sibling tasks
            // are left as they are.
            var deleteSiblingTasks = entity.GetAttributeValue<bool>("application/x-attribute.delete-sibling-tasks", CultureInfo.InvariantCulture);
            if (deleteSiblingTasks)
            {
                taskBehavior.AutoClose(user, taskRelatedEntity, null, CloseOpenTasksMode.Rejection);
            }
            
            // Runs in both cases, after the optional closing of sibling tasks.
            releaseBehavior.ExecuteAutoTransitions(taskRelatedEntity);
            return true;
        }
    }
}
