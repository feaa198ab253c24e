using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    #region BulkMapping
    /// <summary>
    /// XML-serializable mapping entry made of an origin key, a numeric culture, optional type names
    /// and a value.
    /// </summary>
    public class BulkMappingAttribute
    {
        #region Properties

        /// <summary>
        /// May be null when not used for database operations.
        /// </summary>
        [XmlAttribute("AttributeType")]
        public string AttributeType { get; set; }

        /// <summary>
        /// The culture is held as an int, not as a CultureInfo.
        /// </summary>
        [XmlAttribute("Culture")]
        public int Culture { get; set; }

        /// <summary>
        /// May be null when not used for database operations.
        /// </summary>
        [XmlAttribute("EntityType")]
        public string EntityType { get; set; }

        [XmlAttribute("OriginKey")]
        public string OriginKey { get; set; }

        [XmlAttribute("Value")]
        public string SerializedValue
        {
            get
            {
                // A null Value is left out of the XML.
                return Value == null ? null : ExternalServices.Serializer.Serialize(Value);
            }
            set
            {
                // A null XML attribute leaves Value unchanged.
                if (value != null)
                    Value = ExternalServices.Serializer.Deserialize(value, CommonUtility.LoadType(value.GetType().AssemblyQualifiedName));
            }
        }

        [XmlIgnore]
        public object Value { get; set; }

        #endregion Properties
    }
    #endregion BulkMapping
}
