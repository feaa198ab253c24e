/*
 * Supplies a tile image as a Base64 string, trying sources in a fixed order. First comes the file
 * linked from the entity's tile image attribute, then a diagram's rendered picture, then the file
 * linked from the facet's config item. After those come an image given in the provider settings
 * and finally the method's default thumbnail. The file lookups resolve the first link through the
 * context's file protocol settings and read its bytes. The value cannot be set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public partial class TileImage : IAttributeValueProvider
    {
        /// <summary>
        /// The file link of the tile image, on the entity as on the facet's config item; the image
        /// URL provider reads the same attribute.
        /// </summary>
        private const string CONFIG_ATTR_TYPE = "ATX_TILE_IMAGE_CONFIG";

        /// <summary>
        /// The method's built-in default thumbnail, for elements that supply no image at all.
        /// </summary>
        private static readonly string DEFAULT_BASE64 = Convert.ToBase64String(MethodHelper.GetThumbnail((IThumbnail)null));

        /// <summary>
        /// Stays null when no settings are passed or they hold no "Base64" entry.
        /// </summary>
        private readonly string _imageAsBase64;

        public TileImage(ProviderSetting<IAttributeValueProvider> settings)
        {
            if (settings != null)
            {
                _imageAsBase64 = settings.TryGetValue("Base64", out var value) ? value.Value : null;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (TryGetBase64String(context, entity, out string base64String))
            {
                return base64String;
            }

            // Only diagrams get the rendered-picture fallback, and it is tried before the facet
            // default.
            if ((entity is IDiagram diagram) && TryGetBase64String(diagram, out base64String))
            {
                return base64String;
            }

            // The facet's config item carries the same tile image attribute, so a facet-wide image
            // applies to elements without their own.
            if (context.Rules.DetermineFacet(entity) is { } facet &&
                context.Rules.FacetConfigItems.TryGetValue(facet.Type.Name, out var facetConfigItem) &&
                TryGetBase64String(context, facetConfigItem, out base64String))
            {
                return base64String;
            }

            // A blank configured image is ignored in favour of the built-in default.
            if (!string.IsNullOrWhiteSpace(_imageAsBase64))
            {
                return _imageAsBase64;
            }

            return DEFAULT_BASE64;
        }

        /// <summary>
        /// Depends only on the configured Base64 setting, not on what GetValue finds, so an entity
        /// with its own image still reports empty when no setting exists.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) 
            => string.IsNullOrWhiteSpace(_imageAsBase64);

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) 
            => throw new NotSupportedException();

        private bool TryGetBase64String(IDiagram diagram, out string base64String)
        {
            // Try the Base64 image after the application was saved
            base64String = DiagramHelper.GetStringFromFileRelatedAttribute(diagram, "application/x-attribute.rendered-png.related.Fixed", CultureInfo.InvariantCulture);
            // An empty or null string counts as no image, so the caller moves on to the next
            // source.
            return !string.IsNullOrEmpty(base64String);
        }

        private bool TryGetBase64String(IContext context, IEntity entity, out string base64String)
        {
            // Default value base64String variable
            base64String = null;

            // Get and validate file protocol value from attribute
            var linksValue = entity.GetAttributeValue<LinksValue>(CONFIG_ATTR_TYPE, CultureInfo.InvariantCulture);
            if (linksValue is null || linksValue.Links.IsEmpty())
            {
                return false;
            }

            // Only the first link is used; any further links are ignored.
            var link = linksValue.Links.First();
            // A mime type is required here, though only the protocol key and locator are used to
            // load the file.
            if (string.IsNullOrWhiteSpace(link.FileProtocolKey) || string.IsNullOrWhiteSpace(link.Locator) || string.IsNullOrWhiteSpace(link.MimeType))
            {
                return false;
            }

            // Get File Protocol Setting
            var fileProtocolsConfig = context.FileProtocols;
            // An unknown protocol key leaves the string null, so the method returns false without
            // an error.
            if (fileProtocolsConfig.Settings.TryGetValue(link.FileProtocolKey, out var fileProtocolSetting))
            {
                // Get file
                var fileProtocol = fileProtocolSetting.GetInstance(null);
                var storedFile = fileProtocol.GetFile(link.Locator);
                if (storedFile != null)
                {
                    // The bytes are fetched by the stored file's key, not by the link's locator.
                    var content = fileProtocol.GetAsBytes(storedFile.Key);
                    if (content != null)
                    {
                        base64String = Convert.ToBase64String(content);
                    }
                }
            }

            // An empty byte array yields an empty string, which also counts as failure.
            return !string.IsNullOrWhiteSpace(base64String);
        }


    }
}
