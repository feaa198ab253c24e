/*
 * Maps a text annotation artifact whose single text child element carries the annotation's words.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A text annotation.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class TextAnnotation : Artifact
    {
        [XmlElement("text")]
        public Text text { get; set; }
    }
}
