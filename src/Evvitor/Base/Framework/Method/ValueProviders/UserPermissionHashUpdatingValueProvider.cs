using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public partial class UserPermissionHashUpdatingValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Always writable. Writes go to the origin entity behind the proxy.
        /// </summary>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => true;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Only proxies with an origin entity carry a value; any other entity reads as null.
            if (entity is not EntityProxy { OriginEntity: { } originEntity })
            {
                return null;
            }

            return StorageUtility.GetAttributeValue(originEntity, type, culture);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Check if we have an attribute type
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                // No attribute type - we have no chance to check the value
                //
                // Simply compare it to null (the value needs to be there anyway, so only null means it is empty)
                return this.GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, this.GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            if (entity is not EntityProxy { OriginEntity: { } originEntity })
            {
                return Enumerable.Empty<IStorable>();
            }

            var oldValue = this.GetValue(context, entity, culture, type);
            // Skips the write and the hash update when the value is unchanged. Equality uses the
            // old value's Equals, so a null and a non-null value count as different.
            if ((oldValue == null && value == null) ||
                (oldValue != null && oldValue.Equals(value)))
            {
                // Nothing to do - same value
                return Enumerable.Empty<IStorable>();
            }

            // The attribute is written before the permission hash is updated, and the hash update
            // receives both the new and the old value.
            var changedEntities = StorageUtility.SetAttributeValue(originEntity, type, culture, value);
            this.UpdateUserPermissionHash(context, entity, type, value, oldValue);

            return changedEntities;
        }

        /// <summary>
        /// The written attribute can change what the user behind the proxy may do, so the user's
        /// permission fingerprint is calculated anew from the stored values.
        /// </summary>
        private void UpdateUserPermissionHash(IContext context, IEntity entity, string type, object value, object oldValue)
        {
            if (entity is EntityProxy { OriginEntity: IUser user })
            {
                user.HandleUserChanges(context);
            }
        }
    }
}
