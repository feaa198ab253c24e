using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// Moves data from the elements with the ids sourceRef to the element with the id targetRef.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public abstract class DataAssociation : BaseElement
    {
        [XmlElement("sourceRef")]
        public string[] sourceRef { get; set; }

        [XmlElement("targetRef")]
        public string targetRef { get; set; }
    }
}
