/*
 * Reports whether the association diagram of an entity contains a shape of the configured type.
 * Release-cycle containers are first replaced with their last version for the current role and
 * user. The role comes from a context service captured at construction. In GetValue, while that
 * service is a FixedContextService, it is re-fetched from the service locator. Shape types are
 * then compared ordinally against the configured type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class HasShapeInAssociationDiagram : IAttributeValueProvider
    {
        private readonly string _type;

        /// <summary>
        /// This field is mutable: the replacement made in GetValue persists for later calls on the
        /// same instance.
        /// </summary>
        private IContextService _contextService;

        public HasShapeInAssociationDiagram(ProviderSetting<IAttributeValueProvider> settings)
        {
                            _contextService = ServiceLocator.Current.GetService<IContextService>();
            // _type stays null for a missing or blank Type setting, which makes GetValue return
            // false for every entity.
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

            // Resolved on every call, only to supply CurrentUserEntity for the version lookup.
            var userService = ServiceLocator.Current.GetService<IUserService>();

            // get the last version of release cycle elements
            var releaseBehavior = context?.Behaviours?.ReleaseBehaviour;
            var releaseCycleElementType = releaseBehavior?.GetReleaseCycleElementType(entity);
            if (releaseBehavior != null && releaseCycleElementType != null)
            {
                if (releaseCycleElementType.IsVersionContainer(entity)
                    || releaseCycleElementType.IsElementContainer(entity))
                {
                    // The container is replaced by its last version for the current role and user,
                    // falling back to the container when none exists.
                    entity = releaseBehavior.GetLastVersionEntity(
                                 entity,
                                 _contextService.CurrentRole,
                                 userService.CurrentUserEntity,
                                 LastVersionStrategy.DetectFromRole)
                             ?? entity;
                }
            }

            // Shapes are inspected only when TryGetOrCreateAssociationDiagram succeeds; otherwise
            // the answer is false.
            if (entity.TryGetOrCreateAssociationDiagram(out var associationDiagram))
            {
                // Shape types are compared ordinally, so case matters: a configured "Process" does
                // not match a shape of type "process".
                return _type != null && associationDiagram.GetShapes().Any(s => _type.Equals(s.Type, StringComparison.Ordinal));
            }

            return false;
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
