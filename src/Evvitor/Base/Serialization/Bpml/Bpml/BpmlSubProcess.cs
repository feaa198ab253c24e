/*
 * Subprocess node for XML output. BpmlFlowNode does all construction, and this class supplies only
 * "SubProcess" as its id prefix, kept out of the XML.
 */
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlSubProcess : BpmlFlowNode
    {
        private const string _idPrefixDef = "SubProcess";

        public BpmlSubProcess()
        {
        }

        public BpmlSubProcess(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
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
