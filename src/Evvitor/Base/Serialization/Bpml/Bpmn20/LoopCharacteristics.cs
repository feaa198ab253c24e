using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// How an activity repeats.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class LoopCharacteristics : BaseElement
    {
    }
}
