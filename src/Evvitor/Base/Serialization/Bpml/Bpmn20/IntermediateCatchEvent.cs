using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An intermediate catching event.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class IntermediateCatchEvent : CatchEvent
    {
    }
}
