/*
 * Start event for XML output. BpmlBaseEvent does all construction, and this class supplies
 * "StartEvent" as its id prefix. BpmnShape checks for this type to give it square bounds.
 */
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlStartEvent : BpmlBaseEvent
    {
        private const string _idPrefixDef = "StartEvent";

        public BpmlStartEvent()
        {
        }

        public BpmlStartEvent(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
                : base(container, item, culture, exportEvvitorAttributes)
        {
        }

        [XmlIgnore]
        public override string IdPrefix
        {
            get { return _idPrefixDef; }
        }
    }
}
