using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An end event.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class EndEvent : ThrowEvent
    {
    }
}
