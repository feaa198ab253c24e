using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An artifact of a process: an association or a text annotation.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class Artifact : BaseElement
    {
    }
}
