using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// Whether an event-based gateway waits for one event or for all of them.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public enum EventBasedGatewayType
    {
        Exclusive,
        Parallel
    }
}
