/*
 * Supplies the localized display name of an entity's type as a read-only attribute value, using a
 * culture variant chosen once from the provider settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class EntityTypeName : IAttributeValueProvider
    {
        private readonly CultureVariant _cultureVariant;

        /// <summary>
        /// A missing, blank or unparsable CultureVariant setting falls back to
        /// CultureVariant.Standard. A failed Enum.TryParse writes the enum's default value into the
        /// field, and the ternary then overrides it. With null settings the field keeps the enum's
        /// default value.
        /// </summary>
        public EntityTypeName(ProviderSetting<IAttributeValueProvider> settings)
        {
                            if (settings != null)
                _cultureVariant =
                    settings.TryGetValue("CultureVariant", out var keyValueSetting)
                    && !string.IsNullOrWhiteSpace(keyValueSetting.Value)
                    && Enum.TryParse(keyValueSetting.Value, out _cultureVariant)
                        ? _cultureVariant
                        : CultureVariant.Standard;
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        /// <summary>
        /// Requires a non-null context. Returns null when the method model knows no type for the
        /// entity; otherwise the type name is localized for the given culture with the configured
        /// variant.
        /// </summary>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
                            var entityType = context.Method.FindEntityType(entity);
            if (entityType == null)
                return null;

            return entityType.GetLocalizedDisplayName(context.Storage, culture, _cultureVariant);
        }

        /// <summary>
        /// Reports non-empty regardless of the entity or its type.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            CultureInfo culture,
            string type,
            object value)
        {
                            throw new NotSupportedException();
        }

        #endregion
    }
}
