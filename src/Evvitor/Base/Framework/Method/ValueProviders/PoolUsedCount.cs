/*
 * Returns, as a read-only int, how many of the entity's attributes have a type starting with
 * "application/x-attribute.used-by-storage-". The prefix is compared case-insensitively, and the
 * attributes are read in the invariant culture. The count is never reported as empty, so zero is
 * treated as a real value.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class PoolUsedCount : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Example: an entity with attributes of type
            // "application/x-attribute.used-by-storage-a",
            // "Application/X-Attribute.Used-By-Storage-b" and one other type gives 2.
            return entity.GetAttributes(null, CultureInfo.InvariantCulture.YieldThis())
                .Count(a => a.Type.StartsWith("application/x-attribute.used-by-storage-",
                    StringComparison.OrdinalIgnoreCase));
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public System.Collections.Generic.IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            CultureInfo culture,
            string type,
            object value)
        {
            throw new NotSupportedException();
        }
    }
}
