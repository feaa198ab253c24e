/*
 * Maps a sub-process element for XmlSerializer: lane sets, flow elements and artifacts are read
 * from repeated child elements into three arrays, and triggeredByEvent from an attribute. Each
 * child's element name picks the class it is read as, and because subProcess, adHocSubProcess and
 * transaction are listed, sub-processes can nest to any depth.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A sub-process with its own lane sets, flow elements (Items1) and artifacts (Items2).
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class SubProcess : Activity
    {
        /// <summary>
        /// Repeated laneSet children fill this array directly, with no wrapping element.
        /// </summary>
        [XmlElement("laneSet")]
        public LaneSet[] laneSet { get; set; }

        /// <summary>
        /// Children of all these kinds land in one array in document order, so tasks, events and
        /// their sequence flows stay mixed; an element name not listed here is not read into it.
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
        public FlowElement[] Items1 { get; set; }

        [XmlElement("association", typeof(Association))]
        [XmlElement("textAnnotation", typeof(TextAnnotation))]
        public Artifact[] Items2 { get; set; }

        /// <summary>
        /// When false, the serializer leaves the attribute out on writing, and a missing attribute
        /// reads as false.
        /// </summary>
        [DefaultValue(false)]
        [XmlAttribute("triggeredByEvent")]
        public bool triggeredByEvent { get; set; }
    }
}
