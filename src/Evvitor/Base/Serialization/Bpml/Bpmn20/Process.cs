/*
 * Maps a process element onto three arrays that XmlSerializer fills from its direct children: lane
 * sets, flow elements and artifacts, each in file order. Sequence flows and data objects land in
 * Items beside tasks, events and gateways. Artifacts go to the separate Items1, so on write they
 * follow all flow elements.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A process with its lane sets, flow elements (Items) and artifacts (Items1).
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Process : CallableElement
    {
        /// <summary>
        /// A lane lists its nodes as id strings, not as links to the objects in Items.
        /// </summary>
        [XmlElement("laneSet")]
        public LaneSet[] laneSet { get; set; }

        /// <summary>
        /// The element name chooses the concrete type on read; on write the exact runtime type
        /// chooses the name, so an AdHocSubProcess is written as adHocSubProcess, not subProcess,
        /// and an unlisted type cannot be written.
        /// </summary>
        [XmlElement("task", typeof(Task))]
        [XmlElement("userTask", typeof(UserTask))]
        [XmlElement("manualTask", typeof(ManualTask))]
        [XmlElement("serviceTask", typeof(ServiceTask))]
        [XmlElement("sendTask", typeof(SendTask))]
        [XmlElement("receiveTask", typeof(ReceiveTask))]
        [XmlElement("scriptTask", typeof(ScriptTask))]
        [XmlElement("businessRuleTask", typeof(BusinessRuleTask))]
        [XmlElement("subProcess", typeof(SubProcess))]
        [XmlElement("adHocSubProcess", typeof(AdHocSubProcess))]
        [XmlElement("transaction", typeof(Transaction))]
        [XmlElement("callActivity", typeof(CallActivity))]
        [XmlElement("startEvent", typeof(StartEvent))]
        [XmlElement("endEvent", typeof(EndEvent))]
        [XmlElement("intermediateCatchEvent", typeof(IntermediateCatchEvent))]
        [XmlElement("intermediateThrowEvent", typeof(IntermediateThrowEvent))]
        [XmlElement("boundaryEvent", typeof(BoundaryEvent))]
        [XmlElement("exclusiveGateway", typeof(ExclusiveGateway))]
        [XmlElement("parallelGateway", typeof(ParallelGateway))]
        [XmlElement("inclusiveGateway", typeof(InclusiveGateway))]
        [XmlElement("complexGateway", typeof(ComplexGateway))]
        [XmlElement("eventBasedGateway", typeof(EventBasedGateway))]
        [XmlElement("sequenceFlow", typeof(SequenceFlow))]
        [XmlElement("dataObject", typeof(DataObject))]
        [XmlElement("dataObjectReference", typeof(DataObjectReference))]
        [XmlElement("dataStoreReference", typeof(DataStoreReference))]
        public FlowElement[] Items { get; set; }

        /// <summary>
        /// Kept apart from Items because Artifact derives from BaseElement, not FlowElement.
        /// </summary>
        [XmlElement("association", typeof(Association))]
        [XmlElement("textAnnotation", typeof(TextAnnotation))]
        public Artifact[] Items1 { get; set; }
    }
}
