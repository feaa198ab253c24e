/*
 * Reports as a bool whether the entity is the version that the release behaviour returns under the
 * Released strategy. That version is looked up for the Viewer role and the current user, unlike
 * the in-process variants, which use the Editor role. The comparison is made by OriginKey.
 * GetValue returns null, and IsEmpty returns true, when the user, the entity or the context is
 * missing. Writing throws NotSupportedException.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class IsReleasedVersion : IAttributeValueProvider
    {
        /// <summary>
        /// The settings are accepted but not used.
        /// </summary>
        public IsReleasedVersion(ProviderSetting<IAttributeValueProvider> settings)
        {
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The user is null when either the user service or its current user entity is
            // unavailable, and then no value is produced.
            var user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            if (user == null || entity == null || context == null)
            {
                return null;
            }

            var lastVersion = context.Behaviours.ReleaseBehaviour
                .GetLastVersionEntity(entity, Role.Viewer, user, LastVersionStrategy.Released);

            // Two entities count as the same version when their OriginKey values are equal. When
            // no released version is found, the entity's key is compared against null.
            return entity.OriginKey == lastVersion?.OriginKey;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Repeats GetValue's guard, so IsEmpty is false whenever GetValue goes on to compute a
            // bool.
            var user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            if (user == null || entity == null || context == null)
            {
                return true;
            }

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
