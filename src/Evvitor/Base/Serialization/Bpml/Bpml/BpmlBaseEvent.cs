/*
 * Abstract base for events in the serialized flow, adding one event-definition child whose runtime
 * type picks its tag name; for example, a BpmlTimerEvent is written as timerEventDefinition. The
 * constructors only forward to BpmlFlowNode.
 */
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public abstract class BpmlBaseEvent : BpmlFlowNode
	{
		protected BpmlBaseEvent()
		{
		}

		protected BpmlBaseEvent(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
			: base(container, item, culture, exportEvvitorAttributes)
		{
		}

		/// <summary>
		/// All ten mappings describe the same single member, so they share Order = 5. When writing,
		/// the object's type selects the tag; when reading, the tag name decides which event type
		/// is created.
		/// </summary>
		[XmlElement("terminateEventDefinition", typeof(BpmlTerminateEvent), Order = 5)]
		[XmlElement("cancelEventDefinition", typeof(BpmlCancelEvent), Order = 5)]
		[XmlElement("compensateEventDefinition", typeof(BpmlCompensationEvent), Order = 5)]
		[XmlElement("conditionalEventDefinition", typeof(BpmlConditionalEvent), Order = 5)]
		[XmlElement("errorEventDefinition", typeof(BpmlErrorEvent), Order = 5)]
		[XmlElement("escalationEventDefinition", typeof(BpmlEscalationEvent), Order = 5)]
		[XmlElement("messageEventDefinition", typeof(BpmlMessageEvent), Order = 5)]
		[XmlElement("signalEventDefinition", typeof(BpmlSignalEvent), Order = 5)]
		[XmlElement("timerEventDefinition", typeof(BpmlTimerEvent), Order = 5)]
		[XmlElement("linkEventDefinition", typeof(BpmlLinkEvent), Order = 5)]
		public virtual EventTypeDefinition TypeDefinition { get; set; }
	}
}
