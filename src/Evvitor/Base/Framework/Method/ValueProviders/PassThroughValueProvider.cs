/*
 * Reads and writes attribute values on an EntityProxy's origin entity with no access checks. A
 * null context or a non-proxy entity yields null on read and no changes on write, and IsEmpty is a
 * null test on the value read.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides access to attribute values without access checks
    /// </summary>
    public class PassThroughValueProvider : IAttributeValueProvider
    {
        /// <inheritdoc />
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Writing is always permitted; the only guards are the context and proxy checks inside
            // GetValue and SetValue.
            return true;
        }

        /// <inheritdoc />
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                return null;
            }

            if (!(entity is EntityProxy proxy))
            {
                return null;
            }

            // Reads pass the culture through unchanged, while SetValue substitutes the invariant
            // culture for a null culture.
            return StorageUtility.GetAttributeValue(proxy.OriginEntity, type, culture);
        }

        /// <inheritdoc />
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Only null counts as empty, so an empty string or any other non-null value counts as
            // filled.
            return GetValue(context, entity, culture, type) == null;
        }

        /// <inheritdoc />
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            if (context == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (!(entity is EntityProxy proxy))
            {
                return Enumerable.Empty<IStorable>();
            }

            return StorageUtility.SetAttributeValue(proxy.OriginEntity, type, culture ?? CultureInfo.InvariantCulture, value);
        }
    }
}
