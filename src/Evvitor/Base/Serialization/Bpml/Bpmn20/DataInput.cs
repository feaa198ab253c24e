using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A data input of an activity or callable element.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class DataInput : BaseElement
    {
        [XmlAttribute("name")]
        public string name { get; set; }
    }
}
