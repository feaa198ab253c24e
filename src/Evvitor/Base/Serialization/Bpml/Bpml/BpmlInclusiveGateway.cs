using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Class representing a bpml inclusiveGateway element.  
    /// </summary>
    public class BpmlInclusiveGateway : BpmlFlowNode
    {
        #region FIELDS...

        /// <summary>
        /// Used as the id prefix, giving ids such as "InclusiveGateway_N00004_key"; it must not
        /// contain an underscore, since the id setter splits at the first underscore.
        /// </summary>
        private const string _idPrefixDef = @"InclusiveGateway";
        #endregion

        #region CONSTRUCTORS...

        /// <summary>
        /// Default constructor.
        /// </summary>
        public BpmlInclusiveGateway()
        {
        }

        /// <summary>
        /// Parameterized Constructor.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="culture">The cultur to be used for atrtribute value formatting.</param>
        /// <param name="exportEvvitorAttributes">true => EvvitorAttributes and EvvitorSvgElement are created and to be exported; false => not created and not exported</param>
        public BpmlInclusiveGateway(BpmlDefinitions container, Framework.IItem item, System.Globalization.CultureInfo culture, bool exportEvvitorAttributes)
            : base(container, item, culture, exportEvvitorAttributes)
        {
        }
        #endregion

        #region PROPERTIES...

        /// <summary>
        /// Gets the type ptemplate for the id of this element type.
        /// </summary>
        [XmlIgnore]
        public override string IdPrefix => _idPrefixDef;

        #endregion
    }
}
