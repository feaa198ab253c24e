using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An ad-hoc sub-process.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class AdHocSubProcess : SubProcess
    {
    }
}
