using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A complex gateway.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class ComplexGateway : Gateway
    {
    }
}
