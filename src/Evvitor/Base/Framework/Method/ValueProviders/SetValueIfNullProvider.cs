/*
 * Gives an attribute a configured default and writes that default into the stored entity when the
 * attribute is read while still null. GetValue and SetValue both work on the origin entity behind
 * an application-layer entity proxy. When the entity is not such a proxy, GetValue returns the
 * default and SetValue writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// AttributeProvider that sets a value into the item if there is no value.     
    /// </summary>
    public class SetValueIfNullProvider : IAttributeValueProvider
    {
        private readonly string _value;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetValueIfNullProvider"/> class.
        /// </summary>
        /// <param name="settings">ProviderSetting.</param>
        public SetValueIfNullProvider(ProviderSetting<IAttributeValueProvider> settings)
        {
            // The Value setting must exist, and its value becomes the default used by every read
            // and write.
            if(!settings.TryGetValue("Value", out var setting))
            {
                throw new InvalidOperationException("The Value setting is missing. SetValueIfNullProvider");
            }

            this._value = setting.Value!;
        }

        /// <inheritdoc/>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return true;
        }

        /// <inheritdoc/>
        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            var item = (entity as FrameworkServices.Storage.ApplicationLayer.EntityProxy)?.OriginEntity;

            if(item == null)
            {
                return _value;
            }

            // A null read calls SetValue with null, which writes the default. The attribute is
            // then read again, so the result is the stored, converted value rather than the raw
            // setting.
            var currentValue = item.GetAttributeValue(type, culture);

            if(currentValue == null)
            {
                this.SetValue(context, entity, culture, type, null);
            }

            return item.GetAttributeValue(type, culture);
        }

        /// <inheritdoc/>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Only the configured default is checked, not the entity's stored value.
            return string.IsNullOrEmpty(this._value);
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            var item = (entity as FrameworkServices.Storage.ApplicationLayer.EntityProxy)?.OriginEntity;

            if(item == null)
            {
                return [];
            }

            // A null value stands for the default. A null attribute read in GetValue arrives here
            // with null and writes _value.
            if(value == null)
            {
                value = this._value;
            }

            // When the method knows the attribute type, the value is converted to the storage form
            // of that type's data type for the culture. Otherwise it is written unconverted.
            if(context.Method.AttributeTypes.TryGetValue(type, out var attributeType))
            {
                value = AttributeProxy.ConvertToStorageValue(attributeType.DataType, attributeType, culture, context.Storage, value, null, entity);
            }

            return item.SetAttributeValue(type, culture, value);
        }
    }
}
