using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// The text of a text annotation.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class Text
    {
        [XmlText]
        public string Value { get; set; }
    }
}
