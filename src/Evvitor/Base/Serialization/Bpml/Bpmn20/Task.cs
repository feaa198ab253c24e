using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A plain task.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Task : Activity
    {
    }
}
