/*
 * Maps the child elements and attributes common to BPMN activities onto properties that
 * XmlSerializer fills on read and emits on write.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A task, sub-process or call activity; Item holds its loop characteristics.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class Activity : FlowNode
    {
        [XmlElement("ioSpecification")]
        public InputOutputSpecification ioSpecification { get; set; }

        [XmlElement("dataInputAssociation")]
        public DataInputAssociation[] dataInputAssociation { get; set; }

        [XmlElement("dataOutputAssociation")]
        public DataOutputAssociation[] dataOutputAssociation { get; set; }

        /// <summary>
        /// The element name picks the concrete loop type on read, and the runtime type picks the
        /// name on write; the property holds one loop element.
        /// </summary>
        [XmlElement("standardLoopCharacteristics", typeof(StandardLoopCharacteristics))]
        [XmlElement("multiInstanceLoopCharacteristics", typeof(MultiInstanceLoopCharacteristics))]
        public LoopCharacteristics Item { get; set; }

        /// <summary>
        /// With DefaultValue false, the attribute is written only when true, and an absent
        /// attribute reads as false.
        /// </summary>
        [DefaultValue(false)]
        [XmlAttribute("isForCompensation")]
        public bool isForCompensation { get; set; }
    }
}
