/*
 * Reads an attribute from the last version of the entity. The last version is found with the
 * DetectFromRole strategy for the current role and the storage's current user. If that finds
 * nothing, the last entry of the entity's version list for its variant is used. The attribute read
 * is the configured Type, or the requested type when Type is unset. The context service is cached
 * like in GetParentValue and resolved again while it is a FixedContextService.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class LastVersionValue : IAttributeValueProvider
    {
        private readonly string? _type;
        private Services.ContextService.IContextService? _contextService;

        public LastVersionValue(ProviderSetting<IAttributeValueProvider> settings)
        {
            _contextService = ServiceLocator.Current.GetService<Services.ContextService.IContextService>();
            if (settings != null)
            {
                // A missing or blank Type setting leaves _type null, so each read falls back to
                // the caller's requested type.
                _type = settings.TryGetValue("Type", out var att) && !string.IsNullOrWhiteSpace(att.Value)
                    ? att.Value
                    : null;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (_contextService is FixedContextService)
            {
                // Resolves the service again so that CurrentRole comes from the service registered
                // now, not from the FixedContextService.
                _contextService = ServiceLocator.Current.GetService<IContextService>();
            }

            var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;
            // Without a release behaviour no version can be found, so there is no value.
            if (releaseBehaviour == null)
            {
                return null;
            }

            var lastVersion = releaseBehaviour.GetLastVersionEntity(entity, _contextService!.CurrentRole, context.Storage.CurrentUserEntity, LastVersionStrategy.DetectFromRole);
            if (lastVersion == null)
            {
                // In the fallback, the version taken is the last one in the order that
                // GetVersionEntities returns. An empty list leaves lastVersion null.
                var versions = releaseBehaviour.GetVersionEntities(entity, _contextService.CurrentRole, context.Storage.CurrentUserEntity, releaseBehaviour.GetVariant(entity));
                lastVersion = versions.LastOrDefault();
            }

            if (lastVersion == null)
            {
                return null;
            }

            return lastVersion.GetAttributeValue(_type ?? type, culture);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The attribute type is looked up by _type, or by the requested type when _type is null,
            // matching the attribute GetValue reads.
            if (!context.Method.TryGetAttributeType(_type ?? type, out IAttributeType attributeType))
            {
                // When the attribute type is not known to the method, emptiness falls back to a
                // plain null check of the value.
                return this.GetValue(context, entity, culture, type) == null;
            }

            return attributeType.IsEmpty(this.GetValue(context, entity, culture, type));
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
