/*
 * Supplies a read-only boolean that is true only when the entity is an item, the current user can
 * access its variant metadata, and that item is not the master variant.
 */
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class CanAccessVariant : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture = null, string type = null)
        {
            // Any entity that is not an IItem yields false rather than null, so this value is
            // never empty.
            if (entity is IItem item)
            {
                VariantMetaData metaData = VariantMetaData.Get(context.Storage, item);
                return metaData.CanAccess(context.Storage.CurrentUserEntity) && !metaData.IsMaster;
            }

            return false;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }
    }
}
