using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An association between the elements named by sourceRef and targetRef.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Association : Artifact
    {
        [XmlAttribute("sourceRef")]
        public XmlQualifiedName sourceRef { get; set; }

        [XmlAttribute("targetRef")]
        public XmlQualifiedName targetRef { get; set; }
    }
}
