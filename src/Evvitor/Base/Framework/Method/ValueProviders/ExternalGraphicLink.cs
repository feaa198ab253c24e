/*
 * Builds an absolute web-app address that opens the entity in a facet view. The facet name and
 * view key come from provider settings. The constructor reads them and falls back to "Processes"
 * and "Diagram" when a setting is missing or blank. GetValue composes the address from the
 * context's web app base, the view mode, the culture's LCID and the entity's origin key. The
 * provider is read-only.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    [Obsolete("This code does not seem to be used anywhere", false)]
    public class ExternalGraphicLink : IAttributeValueProvider
    {
        private readonly string _facetName;
        private readonly string _facetViewKey;

        public ExternalGraphicLink(ProviderSetting<IAttributeValueProvider> settings)
        {
            // When settings is null, both fields stay null.
            if (settings != null)
            {
                KeyValueSetting setting;

                _facetName = settings.TryGetValue("FacetName", out setting) && !string.IsNullOrWhiteSpace(setting.Value) ? setting.Value : "Processes";
                _facetViewKey = settings.TryGetValue("FacetViewKey", out setting) && !string.IsNullOrWhiteSpace(setting.Value) ? setting.Value : "Diagram";
            }
        }

        #region IAttributeValueProvider members

        public bool CanWrite([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            // Without a context or an entity there is nothing to link to, so null is returned.
            if (context == null)
            {
                return null;
            }

            if (entity == null)
            {
                return null;
            }

            // A trailing '/' on the base is trimmed so that exactly one slash precedes the view
            // mode. The view key is lower-cased (Diagram becomes diagram), and the entity's origin
            // key ends the fragment.
            return $"{context.EvvitorWebAppUrl.TrimEnd('/')}/{context.EvvitorWebViewMode}/{culture.LCID}/BasePlugin/Facet/Index/{_facetName}.html?sharedHideToolbar=true#/goto/{_facetViewKey.ToLowerInvariant()}/{entity.OriginKey}";
        }

        public bool IsEmpty([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            // Only a missing entity counts as empty.
            return entity == null;
        }

        public IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
