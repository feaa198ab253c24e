using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A choreography task or call; the reader accepts it as a flow node but draws no shape for it.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class ChoreographyActivity : FlowNode
    {
    }
}
