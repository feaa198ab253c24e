/*
 * Abstract XML mapping for throwing events: subclasses inherit Items, which gathers an event's
 * definition children by their element names.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An event that throws a result; Items holds its event definitions.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class ThrowEvent : Event
    {
        /// <summary>
        /// Each event definition element name maps to its own class, and all of them fill this one
        /// array in document order with no wrapping element, so an event may carry several
        /// definitions.
        /// </summary>
        [XmlElement("cancelEventDefinition", typeof(CancelEventDefinition))]
        [XmlElement("compensateEventDefinition", typeof(CompensateEventDefinition))]
        [XmlElement("conditionalEventDefinition", typeof(ConditionalEventDefinition))]
        [XmlElement("errorEventDefinition", typeof(ErrorEventDefinition))]
        [XmlElement("escalationEventDefinition", typeof(EscalationEventDefinition))]
        [XmlElement("linkEventDefinition", typeof(LinkEventDefinition))]
        [XmlElement("messageEventDefinition", typeof(MessageEventDefinition))]
        [XmlElement("signalEventDefinition", typeof(SignalEventDefinition))]
        [XmlElement("terminateEventDefinition", typeof(TerminateEventDefinition))]
        [XmlElement("timerEventDefinition", typeof(TimerEventDefinition))]
        public EventDefinition[] Items { get; set; }
    }
}
