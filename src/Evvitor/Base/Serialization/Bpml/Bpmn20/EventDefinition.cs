using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// The trigger or result of an event.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class EventDefinition : RootElement
    {
    }
}
