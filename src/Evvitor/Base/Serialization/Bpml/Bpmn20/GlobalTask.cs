using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A task defined once at the top level and reused by call activities.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class GlobalTask : CallableElement
    {
    }
}
