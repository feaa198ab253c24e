using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A gateway decided by the event that occurs next.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class EventBasedGateway : Gateway
    {
        [DefaultValue(EventBasedGatewayType.Exclusive)]
        [XmlAttribute("eventGatewayType")]
        public EventBasedGatewayType eventGatewayType { get; set; }

        [DefaultValue(false)]
        [XmlAttribute("instantiate")]
        public bool instantiate { get; set; }
    }
}
