using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Class repesenting a BPMN endEvent object.
    /// </summary>
    public class BpmlEndEvent : BpmlBaseEvent
    {
        #region FIELDS...

        /// <summary>
        /// Used as the id prefix, giving ids such as "EndEvent_N00003_key".
        /// </summary>
        private const string _idPrefixDef = @"EndEvent";
        #endregion

        #region CONSTRUCTORS...

        /// <summary>
        /// Default constructor.
        /// </summary>
        public BpmlEndEvent()
        {
        }

        /// <summary>
        /// Paramerterized constructor.
        /// </summary>
        /// <param name="container"></param>
        /// <param name="item"></param>
        /// <param name="culture"> culture for any attribute values</param>
        /// <param name="exportEvvitorAttributes">true => EvvitorAttributes and EvvitorSvgElement are created and to be exported; false => not created and not exported</param>
        public BpmlEndEvent(BpmlDefinitions container, Framework.IItem item, System.Globalization.CultureInfo culture, bool exportEvvitorAttributes)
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
