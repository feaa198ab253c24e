using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A lane and the ids of the flow nodes it holds.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Lane : BaseElement
    {
        [XmlAttribute("name")]
        public string name { get; set; }

        [XmlElement("flowNodeRef")]
        public string[] flowNodeRef { get; set; }
    }
}
