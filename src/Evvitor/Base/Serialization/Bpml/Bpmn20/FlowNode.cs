using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A flow element that sequence flows connect.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class FlowNode : FlowElement
    {
    }
}
