/*
 * Converter step that writes one attribute, named by Type, on a single entity in the storage's
 * default data culture. The text value is converted to the attribute's storage type using the
 * invariant culture when the type is known, optionally formatted against the entity, and written
 * while the storage's force-validation mode is temporarily switched to the requested setting and
 * then restored. Failures during conversion or writing turn into false.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class SetAttributeValueInDefaultCulture : ConverterEntry
    {
        /// <summary>
        /// ForceValidationN null means leave the storage's mode alone; ForceValidationSpecified
        /// tells XmlSerializer whether to write the ForceValidation attribute.
        /// </summary>
        [XmlAttribute]
        public bool ForceValidation
        {
            get { return ForceValidationN.Value; }
            set { ForceValidationN = value; }
        }

        [XmlIgnore]
        public bool? ForceValidationN { get; set; }

        public bool ForceValidationSpecified => ForceValidationN.HasValue;

        [DefaultValue(false)]
        [XmlAttribute]
        public bool FormatValue { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlIgnore]
        public string Value
        {
            get
            {
                // The Value attribute wins over element text: Value="a" with text "b" gives "a".
                return ValueFromAttribute ?? ValueFromText;
            }
        }

        [XmlAttribute("Value")]
        public string ValueFromAttribute { get; set; }

        [XmlText]
        public string ValueFromText { get; set; }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            throw new NotSupportedException("This call is not allowed on root level.");
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var applicationLayerStorage = entity.Storage as ApplicationLayerStorage;
            // This check sits outside the try, so a wrong storage type throws instead of returning
            // false.
            if(applicationLayerStorage == null)
            {
                throw new InvalidOperationException("No ApplicationLayerStorage in SetAttributeValue converter step.");
            }

            try
            {
                object value = Value;
                // If the attribute type is not found, the raw string is written unconverted.
                if(StorageUtility.TryGetAttributeDataType(applicationLayerStorage, Type, out var valueType, out var contentType))
                {
                    value = AttributeProxy.ConvertToStorageValue(valueType, contentType, System.Globalization.CultureInfo.InvariantCulture, applicationLayerStorage, Value, null, entity);
                }

                var currentForceValidation = SetForceValidation(applicationLayerStorage);
                try
                {
                // Formatting only applies when the value is still a string after conversion.
                if(FormatValue)
                {
                    if(value is string stringValue)
                    {
                        value = FormatUtility.Format(entity, stringValue);
                    }
                }

                StorageUtility.SetAttributeValue(entity, Type, applicationLayerStorage.Context.DefaultDataCulture, value);
                }
                finally
                {
                    // Runs even when the write throws, so the storage mode is restored before the
                    // outer catch returns false.
                    ResetForceValidation(applicationLayerStorage, currentForceValidation);
                }

                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Undoes SetForceValidation only when it changed something: e.g. requested false with the
        /// storage previously true was disabled, so it is enabled again; a mode that already
        /// matched is left as is.
        /// </summary>
        private void ResetForceValidation(ApplicationLayerStorage applicationLayerStorage, bool currentForceValidation)
        {
            if(ForceValidationSpecified)
            {
                if(ForceValidation && currentForceValidation == false)
                {
                    applicationLayerStorage.DisableForceValidation();
                }
                if(ForceValidation == false && currentForceValidation)
                {
                    applicationLayerStorage.EnableForceValidation();
                }
            }
        }

        private bool SetForceValidation(ApplicationLayerStorage applicationLayerStorage)
        {
            var currentForceValidation = applicationLayerStorage.ForceValidation;
            if(ForceValidationSpecified)
            {
                if(ForceValidation && currentForceValidation == false)
                {
                    applicationLayerStorage.EnableForceValidation();
                }
                if(ForceValidation == false && currentForceValidation)
                {
                    applicationLayerStorage.DisableForceValidation();
                }
            }

            return currentForceValidation;
        }
    }
}
