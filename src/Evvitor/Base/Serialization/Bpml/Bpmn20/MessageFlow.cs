using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A message flow between two elements or participants of a collaboration.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class MessageFlow : BaseElement
    {
        [XmlAttribute("sourceRef")]
        public XmlQualifiedName sourceRef { get; set; }

        [XmlAttribute("targetRef")]
        public XmlQualifiedName targetRef { get; set; }
    }
}
