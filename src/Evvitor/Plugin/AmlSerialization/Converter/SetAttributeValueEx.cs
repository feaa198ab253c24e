/*
 * Writes one configured attribute value onto an entity held in application-layer storage, in a
 * culture chosen by an optional Lcid setting. The constructor reads every setting once. Run
 * converts the configured text to the attribute's storage type when the storage knows that type,
 * optionally requires the attribute to exist already, optionally formats string values through the
 * entity, and then sets the value. Any failure after the storage check is reported as false rather
 * than thrown.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Globalization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class SetAttributeValueEx : CustomEntityOperationBase
    {
        private readonly string _attributeType = "";

        private readonly string _attributeValue = "";
        private readonly IContext _context;
        private readonly bool _formatValue = true;
        /// <summary>
        /// Fallback LCID. It only takes effect when Lcid is present but not a valid integer,
        /// because a blank or missing Lcid makes Run use the invariant culture instead.
        /// </summary>
        private readonly int _lcid = 127;
        private readonly string _lcidN;
        private readonly bool _requiresExistingValue = true;

        public SetAttributeValueEx(IContext context, AmlOperationSetting settings)
        {
            _context = context;

            if (settings != null)
            {
                _formatValue = settings.GetValueBool("FormatValue", true);

                _lcidN = settings.TryGetValue("Lcid", out var setting) ? setting.Value : null;
                // TryParse writes 0 into _lcid when it fails, so the fallback has to be restored
                // explicitly; for example, Lcid "abc" ends up as 127.
                if (string.IsNullOrWhiteSpace(_lcidN) ||
                    !int.TryParse(_lcidN, NumberStyles.Integer, CultureInfo.InvariantCulture, out _lcid))
                {
                    _lcid = 127;
                }

                _attributeType = settings.TryGetValue("Type", out setting) ? setting.GetValue<string>() : string.Empty;

                _attributeValue = settings.TryGetValue("Value", out setting) ? setting.GetValue<string>() : string.Empty;

                _requiresExistingValue = settings.GetValueBool("RequiresExistingValue", true);
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // This check sits outside the try, so a storage of another kind throws to the caller
            // instead of returning false.
            if (!(entity.Storage is ApplicationLayerStorage storage))
            {
                throw new InvalidOperationException("No ApplicationLayerStorage in SetAttributeValue converter step.");
            }

            try
            {
                // If the storage does not know the attribute type, the raw configured text is
                // written unconverted.
                var value = (object) _attributeValue;

                if (storage.TryGetAttributeDataType(_attributeType, out var dataType, out var attributeType))
                {
                    value = AttributeProxy.ConvertToStorageValue(dataType, attributeType, CultureInfo.InvariantCulture, storage,
                        _attributeValue, null, entity);
                }

                var culture = string.IsNullOrWhiteSpace(_lcidN)
                    ? CultureInfo.InvariantCulture
                    : CultureInfo.GetCultureInfo(_lcid);

                var attributes = entity.GetAttributes(
                    _attributeType.YieldThis(),
                    culture.YieldThis());

                // With RequiresExistingValue, nothing is written unless the entity already has
                // this attribute in the chosen culture.
                if (_requiresExistingValue && attributes.IsEmpty())
                {
                    return false;
                }

                // Only values that are still strings after conversion are formatted; converted
                // values are written as they are.
                if (_formatValue && value is string stringValue)
                {
                    value = entity.Format(stringValue, _context, culture);
                }

                entity.SetAttributeValue(_attributeType, culture, value);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
