using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A data object of a process.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class DataObject : FlowElement
    {
    }
}
