using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// The data inputs and outputs of an activity or callable element.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class InputOutputSpecification : BaseElement
    {
        [XmlElement("dataInput")]
        public DataInput[] dataInput { get; set; }

        [XmlElement("dataOutput")]
        public DataOutput[] dataOutput { get; set; }
    }
}
