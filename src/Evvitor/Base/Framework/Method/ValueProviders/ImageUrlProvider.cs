/*
 * Builds an image URL for an entity's tile image. The locator of the first "Storage" link in the
 * tile image attribute is taken from the entity or, failing that, from its facet's config item,
 * and joined with the context key onto the image service base URL from application settings. The
 * value is read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    using System.Globalization;

    public class ImageUrlProvider : IAttributeValueProvider
    {
        private readonly string _imageServiceUrl;

        public ImageUrlProvider()
        {
            // Read once per instance; a missing or blank setting makes every read return null.
            _imageServiceUrl = WebConfigurationManager.AppSettings["ImageServiceUrl"];
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (string.IsNullOrWhiteSpace(_imageServiceUrl))
            {
                return null;
            }

            var locator = this.GetLinksValueLocator(entity);

            // The facet's config item is consulted only when the entity itself gives no usable
            // locator.
            if (string.IsNullOrWhiteSpace(locator) && context.Rules.DetermineFacet(entity) is { } facet &&
                context.Rules.FacetConfigItems.TryGetValue(facet.Type.Name, out var facetConfigItem))
            {
                locator = this.GetLinksValueLocator(facetConfigItem);
            }

            if (string.IsNullOrWhiteSpace(locator))
            {
                return null;
            }

            // A trailing slash on the base is trimmed to avoid doubling, so base "svc/", key "k1"
            // and locator "a/b.png" give "svc/k1/a/b.png".
            return _imageServiceUrl.TrimEnd('/') + "/" + context.Key + "/" + locator;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => throw new NotSupportedException();

        private string GetLinksValueLocator(IEntity entity)
        {
            var linkValue = entity.GetAttributeValue<LinksValue>("ATX_TILE_IMAGE_CONFIG", CultureInfo.InvariantCulture);
            var firstLink = linkValue?.Links.FirstOrDefault();
            // Only the first link counts, and only when its protocol key is exactly "Storage" and
            // its locator is non-blank; any other protocol yields null even with a locator.
            if (!firstLink.HasValue || firstLink.Value.FileProtocolKey != "Storage" || string.IsNullOrWhiteSpace(firstLink.Value.Locator))
            {
                return null;
            }

            return firstLink.Value.Locator;
        }
    }
}
