/*
 * Returns an attribute value taken from an ancestor of the entity rather than from the entity
 * itself. GetValue gets the entity's proxy and builds a context token from the proxy's facet and
 * the current role. It then climbs parent proxies through the facet view's data source until it
 * reaches one whose element type is listed in Types. For a version entity of a versioned
 * release-cycle type, the entity's own container is skipped during that climb. The context service
 * is resolved at construction and resolved again on each read while it is a FixedContextService.
 * IsEmpty judges the result through the attribute type when one is known.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class GetParentValue : IAttributeValueProvider
    {
        /// <summary>
        /// Resolved in the constructor. GetValue replaces it while it is a FixedContextService,
        /// which is why the field is not readonly.
        /// </summary>
        private IContextService? _contextService;

        public GetParentValue(AttributeValueProviderDefinition? settings)
        {
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            if (settings != null)
            {
                // Types comes from the split "Types" setting and is an empty set when that setting
                // is missing. Both properties are assigned only when settings is non-null.
                Types = settings.TryGetValue("Types", out var t) ? t.SplitValueToHashSet() : new HashSet<string>();
                AttributeType = settings.TryGetValue("AttributeType", out var at) ? at.Value : null;
            }
        }

        public string? AttributeType { get; }

        public HashSet<string> Types { get; }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string? type)
        {
            return false;
        }

        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Resolves the service again so that CurrentRole below comes from the service
            // registered now, not from the FixedContextService.
            if (_contextService is FixedContextService)
            {
                _contextService = ServiceLocator.Current.GetService<IContextService>();
            }

            var proxy = ProxyBase.Get(context, entity);
            if (proxy == null)
            {
                return null;
            }

            Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet facet =
                context.Rules.Facets[proxy.FacetType.Name];
            Services.ReleaseCycleBehaviourBase releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            // Parent lookups go through this token's FacetView.DataSource, so the facet and the
            // role decide which parents are visible.
            var contextToken = ContextToken.CreateContextToken(
                facet,
                context,
                _contextService!.CurrentRole);
            ProxyBase? pr = proxy;
            Evvitor.Base.Framework.FrameworkServices.Configuration.ReleaseCycleElementType? rcet =
                releaseBehaviour.GetReleaseCycleElementType(entity);
            IEntity? rcContainer = null;
            // Only version entities of a type that supports versions get a container to skip. For
            // every other entity rcContainer stays null and the first matching ancestor wins.
            if (rcet?.SupportsVersions == true && rcet.IsVersionEntity(entity))
            {
                rcContainer = releaseBehaviour.GetElementContainer(entity);
            }

            // Each pass moves one level up. The loop stops at the first parent whose element type
            // is in Types and that is not rcContainer. It also stops when no parent remains: a
            // null pr makes Contains(null) false, and the while condition ends the loop. Example:
            // with Types = {A}, if the entity's container C and the container's parent P are both
            // of type A, C is skipped and P is returned.
            do
            {
                pr = contextToken.FacetView.DataSource.GetParentProxy(contextToken, pr);

                if (Types.Contains(pr?.ElementType.Name)
                        && (rcContainer == null || !(pr?.PrimaryEntity.Equals(rcContainer) == true)))
                {
                    break;
                }
            }
            while (pr != null);

            // The configured AttributeType takes precedence over the requested type. The result is
            // null when no matching ancestor was found.
            return pr?.GetAttributeValue(this.AttributeType ?? type, culture);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (!context.Method.TryGetAttributeType(type, out IAttributeType attributeType))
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
