/*
 * Reports whether an entity has a related entity of the configured type, as decided by
 * StorageUtility.HasRelatedEntity. For release-cycle containers, the check runs on the container's
 * last version for the current role and user instead. The context service is captured at
 * construction. In GetValue, while that service is a FixedContextService, it is replaced by
 * whatever the service locator currently returns, and that service's role drives the version
 * lookup.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class HasRelatedEntity : IAttributeValueProvider
    {
        private readonly string _type;

        /// <summary>
        /// This field is not readonly because GetValue may replace it. The replacement also changes
        /// the role used by later calls on this instance.
        /// </summary>
        private IContextService _contextService;

        public HasRelatedEntity(ProviderSetting<IAttributeValueProvider> settings)
        {
                            _contextService = ServiceLocator.Current.GetService<IContextService>();
            // A missing or whitespace-only Type setting leaves _type null.
            if (settings != null)
                _type = settings.TryGetValue("Type", out var keyValueSetting)
                        && !string.IsNullOrWhiteSpace(keyValueSetting.Value)
                    ? keyValueSetting.Value
                    : null;
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                                            // only in architect context the current role is fixed
            if (_contextService is FixedContextService)
            {
                // if the result should be evaluated against the user context, fetch the current context service from the locator
                _contextService = ServiceLocator.Current.GetService<IContextService>();
            }

            // Resolved on every call. Its CurrentUserEntity is used only for the last-version
            // lookup below.
            var userService = ServiceLocator.Current.GetService<IUserService>();

            // get the last version of release cycle elements
            var releaseBehavior = context?.Behaviours?.ReleaseBehaviour;
            var releaseCycleElementType = releaseBehavior?.GetReleaseCycleElementType(entity);
            // Without a release behaviour, or without a release cycle type for the entity, the
            // original entity is checked as is.
            if (releaseBehavior != null && releaseCycleElementType != null)
            {
                if (releaseCycleElementType.IsVersionContainer(entity)
                    || releaseCycleElementType.IsElementContainer(entity))
                {
                    // Version and element containers are swapped for their last version under the
                    // current role. When none is found, the container itself is kept, so this step
                    // never leaves entity null.
                    entity = releaseBehavior.GetLastVersionEntity(
                                 entity,
                                 _contextService.CurrentRole,
                                 userService.CurrentUserEntity,
                                 LastVersionStrategy.DetectFromRole)
                             ?? entity;
                }
            }

            return StorageUtility.HasRelatedEntity(entity, _type);
        }

        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            return false;
        }

        public IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            System.Globalization.CultureInfo culture,
            string type,
            object value)
        {
                            throw new NotSupportedException();
        }

        #endregion
    }
}
