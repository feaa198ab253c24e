/*
 * Service task node for XML output. BpmlFlowNode does all construction, and this class only
 * supplies "ServiceTask" as its id prefix.
 */
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlServiceTask : BpmlFlowNode
    {
        private const string _idPrefixDef = "ServiceTask";

        /// <summary>
        /// Parameterless form, which the XML serializer needs in order to create instances.
        /// </summary>
        public BpmlServiceTask()
        {            
        }

        public BpmlServiceTask(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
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
