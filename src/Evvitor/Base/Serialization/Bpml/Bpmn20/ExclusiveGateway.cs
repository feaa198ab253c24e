using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An exclusive gateway.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class ExclusiveGateway : Gateway
    {
    }
}
