#region using directives

using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

#endregion using directives

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides a dynamic string representation for the Version.
    /// </summary>
    public class VersionString : IAttributeValueProvider
    {
        #region IAttributeValueProvider Members

        /// <summary>
        /// Returns true if the specified attribute can be written by the value provider.
        /// </summary>
        /// <param name="context">Active <see cref="IContext"/>.</param>
        /// <param name="entity">Active <see cref="IEntity"/>.</param>
        /// <param name="culture">The culture for which the attribute should be read.</param>
        /// <param name="type">The <see cref="IAttributeType"/> for the attribute to be written.</param>
        /// <returns>true if the specified attribute can be written by the value provider.</returns>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture,
               string type)
        {
            return false;
        }

        /// <summary>
        ///     Returns a dynamic string for version and subversion specified on the item or container.
        /// </summary>
        /// <param name="context">Active context.</param>
        /// <param name="entity">Active entity.</param>
        /// <param name="culture">The culture for which the attribute should be read.</param>
        /// <param name="type">The <see cref="IAttributeType"/> for the attribute to be read.</param>
        /// <returns>Dynamic string for Version number.</returns>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // A null context or a context without release behaviour gives null rather than
            // throwing.
            var releaseBehaviour = context != null ? context.Behaviours?.ReleaseBehaviour : null;
            if (entity == null || releaseBehaviour == null)
            {
                return null;
            }
            // Dialog proxies carry no version themselves; the real entity is looked up by base
            // key, then base version key, then base context key, first non-null wins.
            if ((entity as IItem)?.Kind == ItemKind.DialogProxy)
            {
                entity = entity.GetBaseEntity(new[]
                {
                    "application/x-attribute.base-key",
                }) ?? entity.GetBaseEntity(new[]
                {
                    "application/x-attribute.base-version-key",
                }) ?? entity.GetBaseEntity(new[]
                {
                    "application/x-attribute.base-context-key",
                });
            }

            // All three lookups can fail, leaving entity null.
            if (entity == null)
            {
                return null;
            }
            
            // Elements outside release management have no version, so the attribute reads as
            // empty.
            if (releaseBehaviour.IsUnderReleaseManagement(entity) == false)
            {
                return null;
            }
            
            // Formatting through "{0}" turns a null version into an empty string rather than null.
            return string.Format("{0}", context.Behaviours.ReleaseBehaviour.GetVersion(entity));
        }

        /// <summary>
        /// Returns true if the specified attribute returns no value.
        /// </summary>
        /// <param name="context">Active <see cref="IContext"/>.</param>
        /// <param name="entity">Active <see cref="IEntity"/>.</param>
        /// <param name="culture">The culture for which the attribute should be read.</param>
        /// <param name="type">The <see cref="IAttributeType"/> for the attribute to be read.</param>
        /// <returns>True if the specified attribute returns no value.</returns>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Defers to the attribute type's emptiness rule when available, so an empty version
            // string may count as empty there but not in the null fallback.
            if (MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                return
                    attributeType.IsEmpty(GetValue(context, entity, culture, type));
            }

            return GetValue(context, entity, culture, type) == null;
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <param name="context">Active <see cref="IContext"/>.</param>
        /// <param name="entity">Active <see cref="IEntity"/>.</param>
        /// <param name="culture">The culture for which the attribute should be read.</param>
        /// <param name="type">The <see cref="IAttributeType"/> for the attribute to be written.</param>
        /// <param name="value">The new value to be written.</param>
        /// <returns><see cref="IStorable"/>s that have been updated as a consequence.</returns>
        /// <exception cref="NotSupportedException">Is always thrown because the value provider does not support writing attributes.</exception>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }

        #endregion IAttributeValueProvider Members
    }
}
