using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// Root of the BPMN 2.0 model read from a definitions file; every element may carry an id.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class BaseElement
    {
        [XmlAttribute("id")]
        public string id { get; set; }
    }
}
