/*
 * Holds one attribute value of a bulk entity and lets it be written to and read from XML
 * attributes. The live value is kept as an object in Value; on writing, DataType and
 * SerializedValue are both computed from it. On reading, the two arrive through separate setters
 * and are joined by TryDeserialize. The culture travels as an LCID. Built with an entity, the
 * attribute gets its own primary key from the entity's key index, its Type and the culture name.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkAttribute : BulkStorable, IAttributePlainText, IAttributePlainTextUpdater
    {
        #region Private Fields

        /// <summary>
        /// With the parameterless constructor this and _primaryKey stay null, so Entity, EntityKey
        /// and BulkPrimaryKey return null and EntityOriginKey falls back to _entityOriginKey.
        /// </summary>
        private readonly BulkEntity _entity;
        private readonly BulkPrimaryKey _primaryKey;
        private string _dataType;
        private string _entityOriginKey;
        private string _serializedValue;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; nothing is passed to the base
        /// here.
        /// </summary>
        public BulkAttribute()
        {
        }

        public BulkAttribute(BulkEntity entity, string type, CultureInfo culture)
            : base(entity.BulkData)
        {
            _entity = entity;
            Type = type;
            Culture = culture;

            // Must run after Type and Culture are assigned because the key is built from both; a
            // null culture makes Culture.Name throw here.
            _primaryKey = new BulkPrimaryKey(entity.BulkData, this, entity.BulkPrimaryKey.KeyIndex, Type, Culture.Name);
        }

        #endregion Public Constructors

        #region Public Properties

        [XmlIgnore]
        public CultureInfo Culture { get; set; }

        [XmlAttribute]
        public string DataType
        {
            get
            {
                // The getter ignores _dataType and reports the runtime type of Value, so a value
                // read back reports the type it was actually deserialized to; null when Value is
                // null.
                return Value != null ? Value.GetType().AssemblyQualifiedName : null;
            }
            set
            {
                _dataType = value;
                TryDeserialize();
            }
        }

        /// <summary>
        /// Darf in den BulkAttributes zum Laden nicht gesetzt werden.
        /// </summary>
        [XmlIgnore]
        public IEntity Entity
        {
            get { return _entity; }
        }

        /// <summary>
        /// Darf in den BulkAttributes zum Laden nicht gesetzt werden.
        /// </summary>
        [XmlIgnore]
        public IPrimaryKey EntityKey
        {
            get { return _entity.PrimaryKey; }
        }

        /// <summary>
        /// Wichtig für den Bulk-Import, dieser Link muss wiederhergestellt werden können.
        /// </summary>
        [XmlAttribute]
        public string EntityOriginKey
        {
            // An attached entity wins: _entityOriginKey is only returned when there is no entity.
            get { return _entity != null ? _entity.OriginKey : _entityOriginKey; }
            set
            {
                // Stored locally and also pushed into the entity, so the getter returns the new
                // value in both cases.
                _entityOriginKey = value;
                if (_entity != null)
                    _entity.OriginKey = value;
            }
        }

        [XmlAttribute]
        public int Lcid
        {
            // With no culture the invariant culture's LCID is written; the setter builds a new
            // CultureInfo, which throws for an LCID the platform does not know.
            get { return (Culture ?? CultureInfo.InvariantCulture).LCID; }
            set { Culture = new CultureInfo(value); }
        }

        /// <remarks>Wird vom BulkUpdater gesetzt.</remarks>
        public string PlainTextValue { get; private set; }

        [XmlAttribute("Value")]
        public string SerializedValue
        {
            get
            {
                // A null Value yields null, which XmlSerializer leaves out of the output.
                return Value == null ? null : ExternalServices.Serializer.Serialize(Value);
            }
            set
            {
                _serializedValue = value;
                TryDeserialize();
            }
        }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlIgnore]
        public object Value { get; set; }

        #endregion Public Properties

        #region Internal Properties

        internal override BulkPrimaryKey BulkPrimaryKey
        {
            get { return _primaryKey; }
        }

        #endregion Internal Properties

        #region Public Methods

        /// <summary>
        /// Explicit implementation, so outside code can set PlainTextValue only through
        /// IAttributePlainTextUpdater, since its own setter is private.
        /// </summary>
        void IAttributePlainTextUpdater.UpdatePlainText(string plainText)
        {
            PlainTextValue = plainText;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// XmlSerializer may set DataType and SerializedValue in either order; whichever setter
        /// runs second finds both fields filled and rebuilds Value, while the first call does
        /// nothing.
        /// </summary>
        private void TryDeserialize()
        {
            // The type name is resolved with LoadType and the text is deserialized into that type,
            // replacing any earlier Value.
            if (_serializedValue != null && _dataType != null)
                this.Value = ExternalServices.Serializer.Deserialize(_serializedValue, _dataType.LoadType());
        }

        #endregion Private Methods
    }
}
