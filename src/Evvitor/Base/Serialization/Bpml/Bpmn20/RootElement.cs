using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An element that may stand directly under definitions.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class RootElement : BaseElement
    {
    }
}
