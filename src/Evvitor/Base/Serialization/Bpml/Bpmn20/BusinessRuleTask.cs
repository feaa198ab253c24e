using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A business rule task.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class BusinessRuleTask : Task
    {
    }
}
