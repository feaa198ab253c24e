using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A pool of a collaboration; processRef names the process it shows.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Participant : BaseElement
    {
        [XmlAttribute("name")]
        public string name { get; set; }

        [XmlAttribute("processRef")]
        public XmlQualifiedName processRef { get; set; }
    }
}
