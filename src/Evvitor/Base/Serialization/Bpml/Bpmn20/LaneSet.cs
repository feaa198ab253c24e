using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// The lanes of a process or sub-process.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class LaneSet : BaseElement
    {
        [XmlElement("lane")]
        public Lane[] lane { get; set; }
    }
}
