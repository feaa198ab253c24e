using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A signal event definition.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class SignalEventDefinition : EventDefinition
    {
    }
}
