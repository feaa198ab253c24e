using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A reference to the data object with the id dataObjectRef.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class DataObjectReference : FlowElement
    {
        [XmlAttribute("dataObjectRef")]
        public string dataObjectRef { get; set; }
    }
}
