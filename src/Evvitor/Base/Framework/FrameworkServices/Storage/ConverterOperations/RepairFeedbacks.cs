/*
 * Repairs the state attribute of feedback items as a per-entity converter operation. Run handles
 * only feedbacks whose state is missing or still "created": it sets "created" when missing, runs
 * the release behaviour's auto transitions, and then derives the state from the connected item and
 * the entity named by the feedback's base context key. SetFeedbackStateByRelatedState switches the
 * auto transitions into the done state to manual in the stored behaviour configuration while it
 * writes the state, then switches them back to auto. Exceptions are logged and reported as false.
 */
using System;
using System.Diagnostics;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class RepairFeedbacks : CustomEntityOperationBase
    {
        /// <summary>
        /// Comes from the "ConnectionItemType" setting, defaulting to "CTX_HAS_FEEDBACK". With null
        /// settings it stays null.
        /// </summary>
        private readonly string _connectionItemType;

        private readonly OperationSetting _settings;

        public RepairFeedbacks(OperationSetting settings)
            : base()
        {
            _settings = settings;

            if (_settings != null)
            {
                _connectionItemType = _settings.TryGetValue("ConnectionItemType", out KeyValueSetting setting)
                                          ? setting.Value
                                          : "CTX_HAS_FEEDBACK";
            }
        }

        /// <summary>
        /// The state is unassigned when there is no related entity or participants could not be set
        /// from it, and approved when they could. It becomes done when the entity is also in the
        /// released or expired state.
        /// </summary>
        private static void SetFeedbackStateByRelatedState(IContext currentContext, IItem feedback, IEntity relatedEntity)
        {
            var releaseBehaviour = currentContext.Behaviours.ReleaseBehaviour;
            var feedbackBehaviour = currentContext.Behaviours.FeedbackBehaviour;

            var configuration = currentContext.Storage.GetObject<Behaviours>();

            // ToList takes a snapshot of the auto transitions that target the done state. Without
            // it, the restore loop below would re-run the query after the modes were changed to
            // manual and find nothing to switch back.
            var doneTransitions = configuration.ReleaseBehaviourSetting.Transitions
                .Values.Where(t => t.TargetState == "AVTX_FEEDBACK_DONE" && t.ExecutionMode == ReleaseCycleTransitionExecutionMode.Auto).ToList();

            foreach (var doneTransition in doneTransitions)
            {
                configuration.ReleaseBehaviourSetting.Transitions[doneTransition.Key].ExecutionMode = ReleaseCycleTransitionExecutionMode.Manual;
            }

            // The changed configuration is stored before any state is written, so the writes below
            // run while those transitions are in manual mode.
            currentContext.Storage.SetObject(configuration);

            if (relatedEntity == null)
            {
                feedback.SetAttributeValue("ATX_FEEDBACK_STATE", "AVTX_FEEDBACK_UNASSIGNED");
            }
            else
            {
                if (feedbackBehaviour.SetParticipants(currentContext, feedback, relatedEntity))
                {
                    // Approved is written first and then overwritten with done when the related
                    // entity is released or expired.
                    feedback.SetAttributeValue("ATX_FEEDBACK_STATE", "AVTX_FEEDBACK_APPROVED");

                    if (releaseBehaviour.IsInStates(relatedEntity, releaseBehaviour.StateReleased, releaseBehaviour.StateExpired))
                    {
                        feedback.SetAttributeValue("ATX_FEEDBACK_STATE", "AVTX_FEEDBACK_DONE");
                    }
                }
                else
                {
                    feedback.SetAttributeValue("ATX_FEEDBACK_STATE", "AVTX_FEEDBACK_UNASSIGNED");
                }
            }

            // Restores auto mode for exactly the transitions switched to manual above, then stores
            // the configuration again.
            foreach (var doneTransition in doneTransitions)
            {
                configuration.ReleaseBehaviourSetting.Transitions[doneTransition.Key].ExecutionMode = ReleaseCycleTransitionExecutionMode.Auto;
            }

            currentContext.Storage.SetObject(configuration);
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Entities that are not items return false without changes.
            if (!(context is IItem feedback))
            {
                return false;
            }

            // The current context comes from the service locator rather than from the caller. A
            // missing context service, release behaviour or feedback behaviour returns false.
            var serviceLocator = ServiceLocator.Current;

            var contextService = serviceLocator.GetService<IContextService>();
            if (contextService == null)
            {
                return false;
            }

            var currentContext = contextService.Current;

            var releaseBehaviour = currentContext.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return false;
            }

            var feedbackBehaviour = currentContext.Behaviours.FeedbackBehaviour;
            if (feedbackBehaviour == null)
            {
                return false;
            }

            try
            {
                var feedbackState = feedback.GetAttributeValue<string>("ATX_FEEDBACK_STATE");
                // SingleOrDefault throws when more than one item is connected; the catch below
                // logs that and returns false.
                var connectedItems = StorageUtility.GetConnectedItems(feedback, null, _connectionItemType).SingleOrDefault();

                // Feedbacks already in any other state are left unchanged and still return true.
                if (feedbackState == "AVTX_FEEDBACK_CREATED" || feedbackState == null)
                {
                    // The attribute was created for the first time
                    if (feedbackState == null)
                    {
                        feedback.SetAttributeValue("ATX_FEEDBACK_STATE", "AVTX_FEEDBACK_CREATED");
                    }

                    // Auto transitions run after the created state is in place and before the
                    // final state is chosen below.
                    releaseBehaviour.ExecuteAutoTransitions(feedback);

                    if (connectedItems == null)
                    {
                        feedback.SetAttributeValue("ATX_FEEDBACK_STATE", "AVTX_FEEDBACK_UNASSIGNED");
                    }
                    else
                    {
                        // The base context key is used as an origin key to find the related
                        // entity. An empty or whitespace key makes the feedback unassigned.
                        var rootKey = feedback.GetAttributeValue<string>("application/x-attribute.base-context-key");

                        if (string.IsNullOrWhiteSpace(rootKey))
                        {
                            feedback.SetAttributeValue("ATX_FEEDBACK_STATE", "AVTX_FEEDBACK_UNASSIGNED");
                        }
                        else
                        {
                            // A null result is handled as unassigned inside
                            // SetFeedbackStateByRelatedState.
                            var relatedEntity = context.Storage.LoadByOriginKey<IEntity>(rootKey);

                            SetFeedbackStateByRelatedState(currentContext, feedback, relatedEntity);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex, 0, null, TraceEventType.Error, false);

                return false;
            }
        }
    }
}
