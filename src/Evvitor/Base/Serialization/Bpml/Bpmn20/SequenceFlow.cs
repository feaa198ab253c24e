using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A sequence flow between the flow nodes with the ids sourceRef and targetRef.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class SequenceFlow : FlowElement
    {
        [XmlAttribute("sourceRef")]
        public string sourceRef { get; set; }

        [XmlAttribute("targetRef")]
        public string targetRef { get; set; }
    }
}
