using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An activity that calls a global task or another process, named by calledElement.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class CallActivity : Activity
    {
        [XmlAttribute("calledElement")]
        public XmlQualifiedName calledElement { get; set; }
    }
}
