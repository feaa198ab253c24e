/*
 * Holds attribute name constants and extension methods that turn BPMN 2.0 model elements into
 * string codes. The methods cover event types and triggers, activity markers and types, gateway
 * rule types and sub-process types. Each method tests the element's runtime class in a fixed order
 * and returns the code for the first match. It returns null when nothing applies.
 */
namespace Evvitor.Base.Serialization.Bpml.Reader
{
    using System;
    using Bpmn20;

    public static class BpmnTypes
    {
        /// <summary>
        /// Attribute key under which the converter records an element's BPMN id on shapes and role
        /// containers, and by which it finds them again.
        /// </summary>
        public const string BPMN_APPLICATION_ID = "application/bpmn.id";
        public const string EV_END_TRIGGER = "ATX_EV_END_TRIGGER";
        public const string EV_INTERMEDIATE_TRIGGER = "ATX_EV_INTERMEDIATE_TRIGGER";
        public const string EV_START_TRIGGER = "ATX_EV_START_TRIGGER";
        public const string EV_TYPE = "ATX_EV_TYPE";
        public const string FUNC_MARKER = "ATX_FUNC_MARKER";
        public const string FUNC_TYPE = "ATX_FUNC_TYPE";
        public const string RULE_AND_TYPE = "ATX_RULE_AND_TYPE";
        public const string RULE_OR_TYPE = "ATX_RULE_OR_TYPE";
        public const string RULE_XOR_TYPE = "ATX_RULE_XOR_TYPE";
        public const string SUB_PROCESS_MARKER = "ATX_SUB_PROCESS_MARKER";
        public const string SUB_PROCESS_TYPE = "ATX_SUB_PROCESS_TYPE";

        /// <summary>
        /// Ignores the element and returns the standard trigger for every end event.
        /// </summary>
        public static String ToEndEventTrigger(this EndEvent element)
        {
            return "AVTX_EV_TRIGGER_STD";
        }

        /// <summary>
        /// With exactly one event definition, the code comes from its class, and an unrecognized
        /// definition class gives null. With several definitions, a catch event flagged
        /// parallelMultiple gets the parallel-multiple code, and any other event gets the plain
        /// multiple code. With no definitions, or a null or empty array, throw and start events get
        /// the "none" code and every other event gets null.
        /// </summary>
        public static String ToEventType(this Event element)
        {
            EventDefinition[] defs = null;
            if (element is ThrowEvent throwEvent)
                defs = throwEvent.Items;
            else if (element is CatchEvent catchEvent)
                defs = catchEvent.Items;
            if (defs?.Length == 1)
            {
                EventDefinition def = defs[0];
                if (def is MessageEventDefinition)
                    return "AVTX_EV_TYPE_MESSAGE";
                if (def is TimerEventDefinition)
                    return "AVTX_EV_TYPE_TIMER";
                if (def is EscalationEventDefinition)
                    return "AVTX_EV_TYPE_ESCALATION";
                if (def is ConditionalEventDefinition)
                    return "AVTX_EV_TYPE_CONDITIONAL";
                if (def is LinkEventDefinition)
                    return "AVTX_EV_TYPE_LINK";
                if (def is ErrorEventDefinition)
                    return "AVTX_EV_TYPE_ERROR";
                if (def is CancelEventDefinition)
                    return "AVTX_EV_TYPE_CANCEL";
                if (def is CompensateEventDefinition)
                    return "AVTX_EV_TYPE_COMPENSATION";
                if (def is SignalEventDefinition)
                    return "AVTX_EV_TYPE_SIGNAL";
                if (def is TerminateEventDefinition)
                    return "AVTX_EV_TYPE_TERMINATE";
                return null;
            }
            else if ((defs != null) && (defs.Length > 1))
            {
                // A message plus a timer definition on a catch event with parallelMultiple false
                // yields the plain multiple code.
                if ((element is CatchEvent evt) && evt.parallelMultiple == true)
                    return "AVTX_EV_TYPE_PAR_MULTIPLE";
                return "AVTX_EV_TYPE_MULTIPLE";
            }
            else if ((element is ThrowEvent) || (element is StartEvent))
                return "AVTX_EV_TYPE_NONE";
            return null;
        }

        /// <summary>
        /// Loop characteristics are checked before compensation. An activity with both a standard
        /// loop and isForCompensation set therefore gets the loop marker.
        /// </summary>
        public static String ToFuncMarker(this Activity element)
        {
            if (element.Item is StandardLoopCharacteristics)
                return "AVTX_FUNC_MARKER_LOOP";
            if (element.Item is MultiInstanceLoopCharacteristics)
            {
                if ((element.Item as MultiInstanceLoopCharacteristics).isSequential)
                    return "AVTX_FUNC_MARKER_SEQ_MI";
                else
                    return "AVTX_FUNC_MARKER_PAR_MI";
            }
            if (element.isForCompensation)
                return "AVTX_FUNC_MARKER_COMPENSATION";
            return null;
        }

        /// <summary>
        /// Only these task subclasses have a code; a plain task and any other activity give null.
        /// </summary>
        public static String ToFuncType(this Activity element)
        {
            if (element is SendTask)
                return "AVTX_FUNC_TYPE_SEND";
            if (element is ReceiveTask)
                return "AVTX_FUNC_TYPE_RECEIVE";
            if (element is UserTask)
                return "AVTX_FUNC_TYPE_USER";
            if (element is ManualTask)
                return "AVTX_FUNC_TYPE_MANUAL";
            if (element is BusinessRuleTask)
                return "AVTX_FUNC_TYPE_BUSINESS_RULE";
            if (element is ServiceTask)
                return "AVTX_FUNC_TYPE_SERVICE";
            if (element is ScriptTask)
                return "AVTX_FUNC_TYPE_SCRIPT";
            return null;
        }

        /// <summary>
        /// Boundary events are interrupting when cancelActivity is true. A non-boundary catching or
        /// throwing intermediate event gets its own code.
        /// </summary>
        public static String ToIntermediateEventTrigger(this Event element)
        {
            if (element is IntermediateCatchEvent)
                return "AVTX_EV_TRIGGER_CATCHING";
            if (element is BoundaryEvent)
            {
                var evt = element as BoundaryEvent;
                if (evt.cancelActivity)
                    return "AVTX_EV_TRIGGER_INT_BOUNDARY";
                return "AVTX_EV_TRIGGER_NON_INT_BOUNDARY";
            }
            if (element is IntermediateThrowEvent)
                return "AVTX_EV_TRIGGER_THROWING";
            return null;
        }

        /// <summary>
        /// An event-based gateway gets an exclusive or parallel code only when instantiate is true;
        /// otherwise the generic event-based code is returned whatever its type.
        /// </summary>
        public static String ToRuleType(this Gateway element)
        {
            if (element is ExclusiveGateway)
                return "AVTX_RULE_TYPE_XOR";

            if (element is ParallelGateway)
                return "AVTX_RULE_TYPE_AND";

            if (element is InclusiveGateway)
                return "AVTX_RULE_TYPE_OR";

            if (element is EventBasedGateway)
            {
                var evt = element as EventBasedGateway;
                var type = evt.eventGatewayType;
                if (evt.instantiate && type == EventBasedGatewayType.Exclusive)
                    return "AVTX_RULE_TYPE_XOR_EVENT_BASED";
                if (evt.instantiate && type == EventBasedGatewayType.Parallel)
                    return "AVTX_RULE_TYPE_AND_EVENT_BASED";
                return "AVTX_RULE_TYPE_EVENT_BASED";
            }

            if (element is ComplexGateway)
                return "AVTX_RULE_TYPE_COMPLEX";
            return null;
        }

        /// <summary>
        /// The caller decides whether the start event sits in an event sub-process. Only then is
        /// isInterrupting consulted.
        /// </summary>
        public static String ToStartEventTrigger(this StartEvent element, bool isEventSubProcess)
        {
            if (isEventSubProcess)
                return element.isInterrupting ? "AVTX_EV_TRIGGER_INT_SUB" : "AVTX_EV_TRIGGER_NONE_INT_SUB";
            else
                return "AVTX_EV_TRIGGER_STD";
        }

        /// <summary>
        /// Sub-process markers reuse exactly the activity marker mapping.
        /// </summary>
        public static String ToSubProcessMarker(this Activity element)
        {
            return element.ToFuncMarker();
        }

        /// <summary>
        /// Ad-hoc, call activity and transaction are tested first. Any other sub-process gets the
        /// event code only when triggeredByEvent is true, and otherwise null.
        /// </summary>
        public static String ToSubProcessType(this BaseElement element)
        {
            if (element is AdHocSubProcess)
                return "AVTX_SUB_PROCESS_TYPE_ADHOC";
            if (element is CallActivity)
                return "AVTX_SUB_PROCESS_TYPE_CALL_ACTIVITY";
            if (element is Transaction)
                return "AVTX_SUB_PROCESS_TYPE_TRANSACTION";
            if (element is SubProcess p && p.triggeredByEvent)
                return "AVTX_SUB_PROCESS_TYPE_EVENT";
            return null;
        }
    }

}
