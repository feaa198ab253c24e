using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A gateway that splits or joins the flow.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class Gateway : FlowNode
    {
    }
}
