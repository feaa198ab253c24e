using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An inclusive gateway.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class InclusiveGateway : Gateway
    {
    }
}
