/*
 * Reads and writes attribute values directly on the entity, unwrapping a proxy to its origin
 * first, with no access checks, and always reports the attribute as filled.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides access to attribute values without treating empty values as null.
    /// </summary>
    public class AssumeNotEmptyValueProvider : IAttributeValueProvider
    {
        /// <inheritdoc />
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return true;
        }

        /// <inheritdoc />
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // A proxy is replaced by its origin entity and any other entity is used as is. The
            // entity must not be null, because the value is read straight from it.
            IEntity originEntity = (entity as EntityProxy)?.OriginEntity ?? entity;

            return originEntity.GetAttributeValue(type, culture);
        }

        /// <inheritdoc />
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // This returns false whatever is stored, null included, so callers never treat this
            // attribute as missing.
            return false;
        }

        /// <inheritdoc />
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            IEntity originEntity = (entity as EntityProxy)?.OriginEntity ?? entity;

            return originEntity.SetAttributeValue(type, culture, value);
        }
    }
}
