/*
 * Declares the parallel gateway flow node. It holds no state of its own, hands all constructor
 * arguments to BpmlFlowNode, and overrides IdPrefix to return "ParallelGateway".
 */
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlParallelGateway : BpmlFlowNode
    {
        #region FIELDS

        private const string _idPrefixDef = "ParallelGateway";

        #endregion //FIELDS

        #region CONSTRUCTORS

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the node while reading.
        /// </summary>
        public BpmlParallelGateway()
        {
        }

        public BpmlParallelGateway(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
            : base(container, item, culture, exportEvvitorAttributes)
        { }

        #endregion //CONSTRUCTORS

        #region BPML SERIALIZED 

        [XmlIgnore]
        public override string IdPrefix
        {
            get { return _idPrefixDef; }
        }

        #endregion //Bpml
    }
}
