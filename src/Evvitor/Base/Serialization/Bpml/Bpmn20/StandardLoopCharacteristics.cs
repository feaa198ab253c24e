using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A standard loop.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class StandardLoopCharacteristics : LoopCharacteristics
    {
    }
}
