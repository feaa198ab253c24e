using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpmn20
{
    /// <summary>
    /// A start event.
    /// </summary>
    [XmlType(Namespace = Namespaces.BPMN20)]
    public class StartEvent : CatchEvent
    {
        public StartEvent()
        {
            // A start event interrupts unless the file says otherwise.
            isInterrupting = true;
        }

        [DefaultValue(true)]
        [XmlAttribute("isInterrupting")]
        public bool isInterrupting { get; set; }
    }
}
