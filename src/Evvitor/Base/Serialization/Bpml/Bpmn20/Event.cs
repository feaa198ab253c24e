using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A start, intermediate, boundary or end event.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class Event : FlowNode
    {
    }
}
