using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An intermediate throwing event.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class IntermediateThrowEvent : ThrowEvent
    {
    }
}
