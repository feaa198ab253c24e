/*
 * Exposes a read-only value taken from an entity's permission controls, but only to the user whose
 * origin key is stored under AT_CRT_BY. GetValue finds the current user, loads the controls listed
 * under ATX_PERMISSION_CONTROLS, and reads the configured attribute from the first control whose
 * permission set is not one fixed key. Any step that fails gives null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class SharedFavoriteGroupValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Taken from the PermissionAttributeType setting; when it is null or empty, GetValue
        /// always returns null.
        /// </summary>
        private readonly string _permissionAttribute;

        public SharedFavoriteGroupValueProvider(AttributeValueProviderDefinition settings)
        {
            settings.TryGetValue("PermissionAttributeType", out var settingValue);
            _permissionAttribute = settingValue?.Value;
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (string.IsNullOrEmpty(_permissionAttribute))
            {
                return null;
            }

            IUserService userService = ServiceLocator.Current.GetService<IUserService>();
            IUser currentUser = userService?.CurrentUserEntity;
            if (currentUser == null)
            {
                return null;
            }

            // Exact string comparison, so any user other than the one stored under AT_CRT_BY gets
            // null.
            string userOriginKey = entity.GetOriginKey("AT_CRT_BY");

            if (currentUser.OriginKey != userOriginKey)
            {
                return null;
            }

            // A null result gives null here; an empty list falls through to the null at the end.
            var permissionControlOriginKeys = entity.GetOriginKeys("ATX_PERMISSION_CONTROLS")?.ToList();
            if (permissionControlOriginKeys == null)
            {
                return null;
            }

            foreach (string originKey in permissionControlOriginKeys)
            {
                // Controls that fail to load are skipped and the search goes on.
                IEntity permissionControl = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, originKey);
                if (permissionControl == null)
                {
                    continue;
                }

                string permissionSetOriginKey = permissionControl.GetOriginKey("ATX_PERMISSION_SETS");

                // The first loaded control whose set key differs from this fixed key wins,
                // including one with a null key. For keys [A, B] where only A's set equals the
                // fixed key, B's value is returned.
                if (permissionSetOriginKey != "3CE0EE75-7CE7-4D07-8749-9EC35397A386")
                {
                    return StorageUtility.GetAttributeValue<string>(permissionControl, _permissionAttribute);
                }
            }

            return null;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Uses the resolved attribute type's own emptiness rule, otherwise only null counts as
            // empty. Either way GetValue runs in full, including its storage loads.
            if (!MethodHelper.TryGetAttributeType(context.Method, _permissionAttribute, out IAttributeType attributeType))
            {
                return GetValue(context, entity, culture, type) == null;
            }

            return attributeType.IsEmpty(GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => throw new NotSupportedException();
    }
}
