/*
 * Writes a configured value into one attribute of an entity, in the invariant culture or in the
 * culture given by `Lcid`. The text is first converted to the attribute type's storage value when
 * the type is known. It can optionally be run through `FormatUtility` with the entity as source.
 * Around the write the storage's force-validation flag can be switched and is then restored.
 * Conversion and write failures make the step return false.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

#pragma warning disable 1591

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class SetAttributeValue : ConverterEntry
    {
        /// <summary>
        /// Reading this while `ForceValidationN` is unset throws, so callers check
        /// `ForceValidationSpecified` first.
        /// </summary>
        [XmlAttribute]
        public bool ForceValidation
        {
            get
            {
                return this.ForceValidationN.Value;
            }
            set
            {
                ForceValidationN = value;
            }
        }

        [XmlIgnore]
        public bool? ForceValidationN { get; set; }

        /// <summary>
        /// Follows the `XmlSerializer` "Specified" pattern, so `ForceValidation` is written only
        /// when a value was set.
        /// </summary>
        public bool ForceValidationSpecified
        {
            get
            {
                return this.ForceValidationN.HasValue;
            }
        }

        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool FormatValue { get; set; }

        /// <summary>
        /// Gets or sets a value determining whether the value should be used as is.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool KeepValueAsIs { get; set; }

        [XmlAttribute]
        public int Lcid
        {
            get
            {
                return this.LcidN.Value;
            }
            set
            {
                LcidN = value;
            }
        }

        [XmlIgnore]
        public int? LcidN { get; set; }

        /// <summary>
        /// Same "Specified" pairing as `ForceValidation`; an unset `LcidN` means the invariant
        /// culture.
        /// </summary>
        public bool LcidSpecified
        {
            get
            {
                return this.LcidN.HasValue;
            }
        }

        [XmlAttribute]
        public string Type { get; set; }

        /// <summary>
        /// The XML attribute form wins over element text when both are present.
        /// </summary>
        [XmlIgnore]
        public string Value
        {
            get
            {
                return this.ValueFromAttribute ?? this.ValueFromText;
            }
        }

        [XmlAttribute(AttributeName = "Value")]
        public string ValueFromAttribute { get; set; }

        [XmlText]
        public string ValueFromText { get; set; }


        public override bool Run(IStorage storage, ConverterOptions options)
        {
            throw new NotSupportedException("This call is not allowed on root level.");
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // This check sits outside the try, so a non-application-layer storage throws instead
            // of returning false.
            var applicationLayerStorage = entity.Storage as Storage.ApplicationLayer.ApplicationLayerStorage;

            if (applicationLayerStorage is null)
                throw new InvalidOperationException("No ApplicationLayerStorage in SetAttributeValue converter step.");

            try
            {
                object value = this.Value;
                // For a known attribute type, the text is parsed with the invariant culture into a
                // storage value; otherwise the raw string is written.
                if (applicationLayerStorage.TryGetAttributeDataType(this.Type, out Evvitor.Base.Framework.Method.AttributeDataType attributeDataType, out Evvitor.Base.Framework.Method.IAttributeType attributeTypeDefinition))
                {
                    value = Storage.ApplicationLayer.AttributeProxy.ConvertToStorageValue(attributeDataType, attributeTypeDefinition, CultureInfo.InvariantCulture, applicationLayerStorage, this.Value, null, entity);
                }

                // Captures the storage's current flag so the finally block can undo exactly the
                // change made here.
                bool currentForceValidation = SetForceValidation(applicationLayerStorage);
                try
                {
                if (!LcidN.HasValue)
                {
                    //Overload for invariant culture
                    if (FormatValue)
                    {
                        // Formatting applies only if the value is still a string after conversion.
                        if (value is string formatString)
                            value = Evvitor.FormatUtility.Format(entity, formatString, default, default, default, KeepValueAsIs);
                    }

                    entity.SetAttributeValue(this.Type, CultureInfo.InvariantCulture, value);
                }
                else
                {
                    // Example: `Lcid` 1033 gives en-US, used both for formatting and for the
                    // write.
                    CultureInfo cultureInfo = CultureInfo.GetCultureInfo(Lcid);
                    if (FormatValue)
                    {
                        if (value is string formatString)
                            value = Evvitor.FormatUtility.Format(entity, formatString, default, cultureInfo, default, KeepValueAsIs);
                    }

                    entity.SetAttributeValue(this.Type, cultureInfo, value);
                }
                }
                finally
                {
                    // Runs also when the write throws, so the catch returns false with the
                    // previous validation setting restored.
                    ResetForceValidation(applicationLayerStorage, currentForceValidation);
                }

                // Reached only when conversion, the validation switch and the write all succeeded.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Mirrors `SetForceValidation`: it reverses the toggle only when one was made. Example:
        /// the storage was off and `ForceValidation` true, so it was enabled and is now disabled
        /// again.
        /// </summary>
        private void ResetForceValidation(Storage.ApplicationLayer.ApplicationLayerStorage applicationLayerStorage, bool currentForceValidation)
        {
            if (ForceValidationSpecified)
            {
                if (ForceValidation && !currentForceValidation)
                    applicationLayerStorage.DisableForceValidation();
                if (!ForceValidation && currentForceValidation)
                    applicationLayerStorage.EnableForceValidation();
            }
        }

        /// <summary>
        /// Toggles the storage only when a value was configured and differs from the current state,
        /// and returns the state found beforehand.
        /// </summary>
        private bool SetForceValidation(Storage.ApplicationLayer.ApplicationLayerStorage applicationLayerStorage)
        {
            bool currentForceValidation = applicationLayerStorage.ForceValidation;
            if (ForceValidationSpecified)
            {
                if (ForceValidation && !currentForceValidation)
                    applicationLayerStorage.EnableForceValidation();
                if (!ForceValidation && currentForceValidation)
                    applicationLayerStorage.DisableForceValidation();
            }
            return currentForceValidation;
        }
    }
}
