/*
 * Builds one link that opens the entity related to the current one in a facet view of the web app.
 * The related entity is found through the task behaviour's related-entity attribute. The facet and
 * view names come from optional "Facet" and "FacetView" settings. When a name is missing or
 * unknown, the facet determined for the related entity is used, together with that facet's default
 * view. The result is a LinksValue labelled with the view's localized name, and any step that
 * cannot be resolved returns null.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class FacetViewLinksValueProvider : IAttributeValueProvider
    {
        private readonly string _facetSetting;
        private readonly string _facetViewSetting;

        public FacetViewLinksValueProvider(AttributeValueProviderDefinition settings)
        {
            // An absent setting leaves its field null, which later means "use the default".
            if (settings != null)
            {
                KeyValueSetting? setting;
                _facetSetting = settings.TryGetValue("Facet", out setting) ? setting.Value : null;
                _facetViewSetting = settings.TryGetValue("FacetView", out setting) ? setting.Value : null;
            }
        }

        public bool CanWrite([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object? GetValue(IContext context, IEntity? entity, CultureInfo culture, string type)
        {
            if (context.Rules == null)
            {
                return null;
            }

            // The related entity's origin key is read from the attribute named by the task
            // behaviour's AttributeRelatedEntity. A blank key means there is no link.
            string originKey = RelatedEntitiesContext.GetOriginKey(entity, context.Behaviours.TaskBehaviour.AttributeRelatedEntity);
            if (string.IsNullOrWhiteSpace(originKey))
            {
                return null;
            }

            // The related entity is loaded from the current entity's own storage.
            var relatedEntity = entity.Storage.LoadByOriginKey<IEntity>(originKey);
            if (relatedEntity == null)
            {
                return null;
            }

            Facet facet;
            // The configured facet is used only when a name is given and the rules define it.
            // Otherwise the facet is determined from the related entity.
            if (string.IsNullOrWhiteSpace(_facetSetting) || !context.Rules.Facets.TryGetValue(_facetSetting, out facet))
            {
                // Retrieve first facet by default situation (for example located Resource)
                facet = context.Rules.DetermineFacet(relatedEntity);
            }

            if (facet == null)
            {
                return null;
            }

            FrameworkServices.Configuration.Rules.FacetView? facetView;
            // Likewise, the configured view is used only when a name is given and the facet type
            // defines it. Otherwise the facet's default view is used.
            if (string.IsNullOrWhiteSpace(_facetViewSetting) || !facet.Type.FacetViews.TryGetValue(_facetViewSetting, out facetView))
            {
                facetView = facet.DefaultFacetView;
            }

            if (facetView == null)
            {
                return null;
            }

            // The culture segment uses the LCID of ExternalServices' data culture, not the culture
            // parameter. The culture parameter only affects the link's display text.
            var uri = $"{context.EvvitorWebAppUrl.TrimEnd('/')}/{context.EvvitorWebViewMode}/{ExternalServices.GetDataCulture().LCID}/BasePlugin/Facet/Index/{facet.Type.Name}.html#/goto/{facetView.Key.ToLowerInvariant()}/{relatedEntity.OriginKey}";

            if (string.IsNullOrWhiteSpace(uri))
            {
                return null;
            }

            var links = new LinksValue();
            links.AddLink(facetView.GetLocalizedDisplayName(context.Storage, culture), uri);

            return links;
        }

        public bool IsEmpty([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            // When the method has no attribute type for this name, only a null value counts as
            // empty.
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out IAttributeType? attributeType))
            {
                return GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type, [AllowNull] object? value)
        {
            throw new NotSupportedException();
        }
    }
}
