/*
 * Maps a BPMN multi-instance loop marker to a class whose isSequential attribute says whether its
 * instances run sequentially or in parallel.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A multi-instance loop, sequential or parallel.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class MultiInstanceLoopCharacteristics : LoopCharacteristics
    {
        /// <summary>
        /// XmlSerializer leaves out the attribute when it is false. An absent attribute reads as
        /// false because that is a bool's default, so no constructor has to set it.
        /// </summary>
        [DefaultValue(false)]
        [XmlAttribute("isSequential")]
        public bool isSequential { get; set; }
    }
}
