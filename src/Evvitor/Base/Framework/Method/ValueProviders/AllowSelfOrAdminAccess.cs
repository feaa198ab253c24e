/*
 * Limits reading and writing of an attribute to a privileged user, an administrator, or the user
 * whose origin key matches the entity's. CanWrite, GetValue and SetValue all go through
 * IsAccessAllowed first. Permitted reads and writes then go to the proxy's origin entity through
 * StorageUtility. IsEmpty does not check access and inspects the stored value directly.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <inheritdoc />
    public class AllowSelfOrAdminAccess : IAttributeValueProvider
    {
        /// <inheritdoc />
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Write permission follows the same rule as reads and writes, so a user who can see
            // the value can also change it.
            return IsAccessAllowed(context, entity);
        }

        /// <inheritdoc />
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (IsAccessAllowed(context, entity))
            {
                // Only an EntityProxy exposes the origin entity that holds the stored value, so
                // any other entity yields null even when access is granted.
                if(!(entity is EntityProxy proxy))
                {
                    return null;
                }

                return StorageUtility.GetAttributeValue(proxy.OriginEntity, type, culture);
            }

            return null;
        }

        /// <inheritdoc />
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Because no access check runs here, this reports whether a value is stored even for a
            // user who gets null from GetValue.
            var value = entity is EntityProxy proxy ? StorageUtility.GetAttributeValue(proxy.OriginEntity, type, culture) : null;

            return value == null;
        }

        /// <inheritdoc />
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            if (IsAccessAllowed(context, entity))
            {
                if (!(entity is EntityProxy proxy))
                {
                    return null;
                }

                return StorageUtility.SetAttributeValue(proxy.OriginEntity, type, culture, value);
            }

            return Enumerable.Empty<IStorable>();
        }

        /// <summary>
        /// The checks run in order. A missing current user or entity denies access, a privileged
        /// user or the Administrator role grants it, and otherwise access is granted only when both
        /// origin keys are equal, as when users edit their own record.
        /// </summary>
        private bool IsAccessAllowed(IContext context, IEntity entity)
        {
            var user = context.Storage.CurrentUserEntity;

            if (user == null)
            {
                return false;
            }

            if (entity == null)
            {
                return false;
            }

            if (user.IsPrivileged)
            {
                return true;
            }

            if (UserUtility.IsInRole(user, Role.Administrator))
            {
                return true;
            }

            if (user.OriginKey == entity.OriginKey)
            {
                return true;
            }

            return false;
        }
    }
}
