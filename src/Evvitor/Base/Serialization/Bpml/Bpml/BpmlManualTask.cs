using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Defines a flow node that represents the current activity of an interacting actor with no defined internal meaning.
    /// </summary>
    public class BpmlManualTask : BpmlFlowNode
    {
        #region FIELDS

        /// <summary>
        /// This type uses this prefix value as it stands.
        /// </summary>
        private const string _idPrefixDef = "BusinessRuleTask";

        #endregion //FIELDS

        #region CONSTRUCTORS

        public BpmlManualTask()
        {
        }

        /// <summary>
        /// Passes every argument to BpmlFlowNode unchanged; the id and the other data are built
        /// there.
        /// </summary>
        public BpmlManualTask(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
            : base(container, item, culture, exportEvvitorAttributes)
        { }

        #endregion //CONSTRUCTORS

        #region BPML SERIALIZED PROPERTIES

        [XmlIgnore]
        public override string IdPrefix
        {
            // Overrides the prefix from the base flow node with this type's constant.
            get { return _idPrefixDef; }
        }

        #endregion //BPML SERIALIZED PROPERTIES
    }
}
