/*
 * Exposes the tenant's user limit from the storage metadata as a read-only nullable integer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public  class UserLimitProvider : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;
        
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            int? userLimit = null;

            // Get user limit from tenant
            if (context is IStorageContext storageContext)
            {
                // Contexts that are not storage contexts leave the limit null.
                userLimit = storageContext.StorageMetaData.UsersLimit;
            }

            return userLimit;
        }

        /// <summary>
        /// Empty exactly when no limit is known, either because the context has no storage metadata
        /// or because the metadata holds no limit.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) => GetValue(context, entity, culture, type) is null;

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => throw new NotSupportedException();
    }
}
