/*
 * Returns a fixed image decoded from a Base64 string in the provider settings, ignoring the
 * entity, context and culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal sealed class ImageFromBase64 : IAttributeValueProvider
    {
        private readonly string _imageString;

        /// <summary>
        /// The value is not trimmed or validated here. A malformed Base64 string surfaces only when
        /// GetValue decodes it.
        /// </summary>
        public ImageFromBase64(ProviderSetting<IAttributeValueProvider> settings)
        {
                            if (settings != null)
                _imageString = settings.TryGetValue("Base64", out var keyValueSetting) ? keyValueSetting.Value : null;
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        /// <summary>
        /// Decodes on every call, so each call returns a new Image. Convert.FromBase64String throws
        /// FormatException for malformed input.
        /// </summary>
        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            if (string.IsNullOrWhiteSpace(_imageString))
                return null;
            // The MemoryStream is left open because GDI+ requires the source stream to stay open
            // for the lifetime of an Image created by Image.FromStream.
            var ms = new MemoryStream(Convert.FromBase64String(_imageString));
            return Image.FromStream(ms);
        }

        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // Checks only that a setting is present, not that it decodes to an
                            // image.
                            return string.IsNullOrWhiteSpace(_imageString);
        }

        public IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            System.Globalization.CultureInfo culture,
            string type,
            object value)
        {
                            throw new NotSupportedException();
        }

        #endregion
    }
}
