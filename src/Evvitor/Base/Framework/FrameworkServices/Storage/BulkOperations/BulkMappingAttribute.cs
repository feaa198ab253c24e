/*
 * Carries one object value with its metadata through XML serialization, treating Value as the
 * source of truth. On write, the DataType and SerializedValue getters derive their strings from
 * Value. On read, each setter stores its string and calls TryDeserialize, which rebuilds Value
 * only once both strings are present, so attribute order does not matter.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    #region BulkMapping
    public class BulkMappingAttribute
    {
        #region Private Fields

        /// <summary>
        /// Holds the incoming string until deserialization; the DataType getter reports the current
        /// Value's type instead of this field.
        /// </summary>
        private string _dataType;
        private string _serializedValue;

        #endregion Private Fields

        #region Properties

        /// <summary>
        /// May be null when not used for database operations.
        /// </summary>
        [XmlAttribute("AttributeType")]
        public string AttributeType { get; set; }

        [XmlAttribute("Culture")]
        public int Culture { get; set; }

        /// <summary>
        /// The type of Value, which SerializedValue is read back as.
        /// </summary>
        [XmlAttribute("DataType")]
        public string DataType
        {
            get
            {
                // A null Value yields null, and the serializer then omits the attribute.
                return Value != null ? Value.GetType().AssemblyQualifiedName : null;
            }
            set
            {
                _dataType = value;
                TryDeserialize();
            }
        }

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
                return Value == null ? null : ExternalServices.Serializer.Serialize(Value);
            }
            set
            {
                _serializedValue = value;
                TryDeserialize();
            }
        }

        /// <summary>
        /// Not written to XML itself; it travels as DataType plus SerializedValue.
        /// </summary>
        [XmlIgnore]
        public object Value { get; set; }

        #endregion Properties

        #region Private Methods

        private void TryDeserialize()
        {
            // The first setter to run finds one string missing and does nothing; the second
            // rebuilds Value.
            if (_serializedValue != null && _dataType != null)
                Value = ExternalServices.Serializer.Deserialize(_serializedValue, CommonUtility.LoadType(_dataType));
        }

        #endregion Private Methods
    }
    #endregion BulkMapping
}
