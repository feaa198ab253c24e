using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// The participants of a collaboration and the message flows between them.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Collaboration : RootElement
    {
        [XmlElement("participant")]
        public Participant[] participant { get; set; }

        [XmlElement("messageFlow")]
        public MessageFlow[] messageFlow { get; set; }

        [XmlAttribute("name")]
        public string name { get; set; }
    }
}
