using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// An event attached to the boundary of the activity named by attachedToRef.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class BoundaryEvent : CatchEvent
    {
        public BoundaryEvent()
        {
            // A boundary event cancels its activity unless the file says otherwise.
            cancelActivity = true;
        }

        [DefaultValue(true)]
        [XmlAttribute("cancelActivity")]
        public bool cancelActivity { get; set; }

        [XmlAttribute("attachedToRef")]
        public XmlQualifiedName attachedToRef { get; set; }
    }
}
