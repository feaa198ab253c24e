/*
 * Reads and writes permission settings by translating ATX_PERMISSION_* attribute names into
 * application attribute names. The values are stored on the release behaviour's element container,
 * or on the entity itself when there is none. Unmapped names pass through unchanged, and in that
 * case a proxy is first replaced by its origin entity. GetValue falls back to per-type defaults
 * when the attribute is absent, while SetValue throws where GetValue would return null.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class GetSetApplicationAttributeOnPermissionStoringEntityProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Returns null for any name outside the six permission attributes. Callers treat null as a
        /// signal to use the name unchanged.
        /// </summary>
        public static string GetApplicationAttributeTypeForPermissionAttributeType(string permissionAttributeType)
        {
            switch (permissionAttributeType)
            {
                case "ATX_PERMISSION_MODE":
                    return "application/x-attribute.permission-mode";
                case "ATX_PERMISSION_FOR_OTHER_USER":
                    return "application/x-attribute.permission-for-other-user";
                case "ATX_PERMISSION_INHERIT_FROM_PARENT":
                    return "application/x-attribute.permission-inherit-from-parent";
                case "ATX_PERMISSION_INHERIT_MODE":
                    return "application/x-attribute.permission-inheritance";
                case "ATX_PERMISSION_GROUPS":
                    return "application/x-attribute.permission-groups";
                case "ATX_PERMISSION_CONTROLS":
                    return "application/x-attribute.permission-controls";
                default: 
                    return null;
            }
        }

        /// <summary>
        /// Defaults apply only when no attribute exists at all. ATX_PERMISSION_GROUPS,
        /// ATX_PERMISSION_CONTROLS and unmapped names have no default and give null.
        /// </summary>
        private static object GetDefaultValueForPermissionAttributeType(string permissionAttributeType)
        {
            switch (permissionAttributeType)
            {
                case "ATX_PERMISSION_MODE":
                    return "AVTX_EXCLUDE_OTHER_USERS";
                case "ATX_PERMISSION_FOR_OTHER_USER":
                    return null;
                case "ATX_PERMISSION_INHERIT_MODE":
                    return "AVTX_INHERIT_PARENT";
                case "ATX_PERMISSION_INHERIT_FROM_PARENT":
                    return true;
                default:
                    return null;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return true;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
                return null;

            if (entity == null)
                return null;

            var behaviour = context.Behaviours.ReleaseBehaviour;

            if (behaviour == null)
                return null;

            string attributeType = GetApplicationAttributeTypeForPermissionAttributeType(type);

            // Only pass-through names are read from the proxy's origin entity. Mapped permission
            // names are read from the entity as given, or from its container.
            if (attributeType == null && entity is EntityProxy ep)
            {
                entity = ep.OriginEntity;
            }
            attributeType = attributeType ?? type;

            IItem element = behaviour.GetElementContainer(entity);
           
            var attribute = (element ?? entity).GetAttribute(attributeType, culture);        

            if (attribute == null)
            {
                // The default is looked up by the original ATX_ name, so a missing permission mode
                // reads as AVTX_EXCLUDE_OTHER_USERS. An attribute that exists but holds a null
                // value returns null instead.
                return GetDefaultValueForPermissionAttributeType(type);
            }

            return attribute?.Value;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            IAttributeType attributeType;
            if (!context.Method.TryGetAttributeType(type, out attributeType))
            {
                // Because GetValue supplies defaults, an unset permission mode or inheritance flag
                // counts as non-empty.
                return GetValue(context, entity, culture, type) == null;
            }

            return attributeType.IsEmpty(GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            if (context == null)
            {
                throw new System.ArgumentNullException(nameof(context));
            }

            if (entity == null)
            {
                throw new System.ArgumentNullException(nameof(entity));
            }

            var behaviour = context.Behaviours.ReleaseBehaviour;
            if (behaviour == null)
            {
                throw new System.InvalidOperationException($"Release behavior is not available (i.e. is null).");
            }

            string attributeType = GetApplicationAttributeTypeForPermissionAttributeType(type);

            if (attributeType == null && entity is EntityProxy ep)
            {
                entity = ep.OriginEntity;
            }

            IItem element = behaviour.GetElementContainer(entity);
            
            // Writes to the same target that GetValue reads from, so a stored value replaces the
            // default on the next read. The storables produced by the write are returned.
            return (element ?? entity).SetAttributeValue(attributeType ?? type, culture, value);
        }
    }
}
