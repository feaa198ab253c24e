using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A reference to the data store named by dataStoreRef.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class DataStoreReference : FlowElement
    {
        [XmlAttribute("dataStoreRef")]
        public XmlQualifiedName dataStoreRef { get; set; }
    }
}
