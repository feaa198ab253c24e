/*
 * Produces a read-only attribute value that links to the entity's page in the web application.
 * GetValue resolves the entity's proxy and facet. It then picks the facet view named by the
 * optional "FacetView" setting, or the element type's default view when that view is missing. It
 * then calls the virtual FormatUrl and passes the URL to the virtual ReturnResult. Subclasses
 * override those two methods to change the URL shape or to return a plain string instead of a
 * LinksValue. Any missing input or intermediate value makes the result null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.WebUtilities
{
    /// <summary>
    /// Provides a read-only attribute value holding a link that navigates to an entity.
    /// </summary>
    public class GetGoToLink : IAttributeValueProvider
    {
        protected const string AREA_ID = "BasePlugin";
        protected const string ROLE_ID = "viewer";

        /// <summary>
        /// Stays null when no settings were passed or they contain no "FacetView" key, and the
        /// default view is then used.
        /// </summary>
        private readonly string _facetViewSetting;

        /// <summary>
        /// Initializes a new instance of <see cref="GetGoToLink" />.
        /// </summary>
        /// <param name="settings">Configurable settings.</param>
        public GetGoToLink(AttributeValueProviderDefinition settings)
        {
            if (settings != null)
            {
                // The definition is cast to SettingsBase, so passing another settings type throws
                // an InvalidCastException here.
                _facetViewSetting = ((SettingsBase)settings).TryGetValue("FacetView", out KeyValueSetting facetViewSetting) ? facetViewSetting.Value : null;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The value is computed from the entity and can never be written.
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (context == null || entity == null || culture == null)
            {
                return null;
            }

            var proxy = ProxyBase.Get(context, entity);

            if (proxy == null || proxy.ElementType == null || proxy.FacetType == null)
            {
                return null;
            }

            var facet = context.Rules.Facets[proxy.FacetType.Name];
            // A configured view name that the facet type does not define falls back to the element
            // type's default view instead of failing.
            var facetView = !string.IsNullOrWhiteSpace(_facetViewSetting) && facet.Type.FacetViews.ContainsKey(_facetViewSetting)
                ? facet.Type.FacetViews[_facetViewSetting]
                : proxy.ElementType.DefaultView;

            if (facetView == null)
            {
                return null;
            }

            // FormatUrl returns null when the context has no web application URL, and then no link
            // is produced.
            var url = FormatUrl(entity, culture, facet, facetView, context);

            if (url == null)
            {
                return null;
            }

            return ReturnResult(context, culture, facetView, url);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // When the attribute type is unknown to the method, only a null value counts as empty.
            // Otherwise the attribute type's own emptiness rule is applied.
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out IAttributeType attributeType))
            {
                return GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the URL that navigates to the specified entity.
        /// </summary>
        protected virtual string FormatUrl(IEntity entity, CultureInfo culture, Facet facet, FacetView facetView, IContext context)
        {
            // The path segments are the base URL without a trailing slash, the view mode, the
            // culture LCID (for example 1033 for en-US), the area, the facet type name, the
            // lower-cased view key, and the origin key. A view without a key leaves that segment
            // empty.
            if (context.EvvitorWebAppUrl == null)
            {
                return null;
            }
            return string.Format("{0}/{1}/{2}/{3}/GoTo/{4}/{5}/{6}",
                context.EvvitorWebAppUrl.TrimEnd('/'),
                context.EvvitorWebViewMode,
                culture.LCID,
                AREA_ID,
                facet.Type.Name,
                facetView.Key?.ToLower() ?? "",
                entity.OriginKey);
        }

        /// <summary>
        /// Wraps the link into the value returned by this provider.
        /// </summary>
        protected virtual object ReturnResult(IContext context, CultureInfo culture, FacetView facetView, string gotoLink)
        {
            var links = new LinksValue();
            // The link text is the facet view's display name, localized for the requested culture.
            links.AddLink(FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(facetView, context.Storage, culture), gotoLink, null);
            return links;
        }
    }
}
