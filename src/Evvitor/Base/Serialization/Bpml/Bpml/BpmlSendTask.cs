using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Send task node; differs from other flow nodes only in its id prefix.
    /// </summary>
    public class BpmlSendTask : BpmlFlowNode
    {
        private const string _idPrefixDef = "SendTask";

        public BpmlSendTask()
        {
        }

        public BpmlSendTask(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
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
