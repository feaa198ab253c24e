/*
 * Declares the intermediate event element. It holds no state of its own, passes the container,
 * item, culture and export flag unchanged to the BpmlBaseEvent constructor, and overrides IdPrefix
 * to return "IntermediateEvent".
 */
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmlIntermediateEvent : BpmlBaseEvent
    {
        #region FIELDS

        private const string _idPrefixDef = "IntermediateEvent";

        #endregion //FIELDS

        #region CONSTRUCTORS

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create the event while reading.
        /// </summary>
        public BpmlIntermediateEvent()
        {
        }

        public BpmlIntermediateEvent(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
            : base(container, item, culture, exportEvvitorAttributes)
        { }

        #endregion //CONSTRUCTORS
        #region BPML SERIALIZED PROPERTIES

        [XmlIgnore]
        public override string IdPrefix
        {
            get { return _idPrefixDef; }
        }

        #endregion //BPML SERIALIZED PROPERTIES
    }
}
