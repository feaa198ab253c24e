/*
 * Workflow action that asks an external service to dequeue the pending automatic transitions of an
 * entity, then records the outcome on the entity's attributes. It needs a storage-capable context.
 * The utility returns three possible results, and these decide whether the job-id attribute is
 * cleared, a failure marker is written, or nothing is written.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using CloudNative.CloudEvents;
using Newtonsoft.Json;


namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class DequeueAutoTransitionAction : WorkflowActionBase
    {
        #region IWorkflowAction implementation

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user,
            ReleaseCycleTransition transition)
        {
            // Only a context that also implements IStorageContext can be handed to the dequeue
            // utility; any other context makes the action report failure without touching the
            // entity.
            if (!(context is IStorageContext storageContext))
            {
                return false;
            }

            bool? success = ExternalServiceUtility.DequeueAutoTransitions(entity, storageContext);

            // A null result writes no attribute at all. An explicit false, by contrast, records
            // the failed transition below.
            if (!success.HasValue)
            {
                return false;
            }

            if (success == true)
            {
                // On success the stored auto-transition job id is reset to an empty string.
                StorageUtility.SetAttributeValue(entity,
                    "application/x-attribute.release-cycle.auto-transition-job-id", 
                    "");
                return true;
            }

            // The failure marker joins the transition key, source state and target state with
            // semicolons; for example, key T1 from Draft to Released gives "T1;Draft;Released".
            StorageUtility.SetAttributeValue(entity,
                "application/x-attribute.release-cycle.transition-failed",
                $"{transition.Key};{transition.SourceState};{transition.TargetState}");
            return false;
        }

        #endregion implementation
    }
}
