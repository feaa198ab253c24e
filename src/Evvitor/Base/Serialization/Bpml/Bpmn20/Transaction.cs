using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A transaction sub-process.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Transaction : SubProcess
    {
    }
}
