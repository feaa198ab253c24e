using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A root element that can be called and that declares its data inputs and outputs.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class CallableElement : RootElement
    {
        [XmlElement("ioSpecification")]
        public InputOutputSpecification ioSpecification { get; set; }

        [XmlAttribute("name")]
        public string name { get; set; }
    }
}
