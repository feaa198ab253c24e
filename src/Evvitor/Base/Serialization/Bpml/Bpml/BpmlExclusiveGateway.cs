using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Class representing a bpml exlusiveGateway element.  
    /// </summary>
    public class BpmlExclusiveGateway : BpmlFlowNode
    {
        #region FIELDS...

        /// <summary>
        /// Used as the id prefix, giving ids such as "ExclusiveGateway_N00007_key"; the part before
        /// the first underscore is read back as the prefix.
        /// </summary>
        private const string _idPrefixDef = @"ExclusiveGateway";
        #endregion

        #region CONSTRUCTORS...

        /// <summary>
        /// Default constructor.
        /// </summary>
        public BpmlExclusiveGateway()
        {
        }

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="culture">The culture for attribute values</param>
        /// <param name="exportEvvitorAttributes">true => EvvitorAttributes and EvvitorSvgElement are created and to be exported; false => not created and not exported</param>
        public BpmlExclusiveGateway(BpmlDefinitions container, Framework.IItem item, System.Globalization.CultureInfo culture, bool exportEvvitorAttributes)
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
