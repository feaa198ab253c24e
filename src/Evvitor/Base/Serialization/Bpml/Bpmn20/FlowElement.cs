using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An element of a process or sub-process.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class FlowElement : BaseElement
    {
        [XmlAttribute("name")]
        public string name { get; set; }
    }
}
