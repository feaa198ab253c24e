/*
 * Loads an image from a file linked in a configured attribute, optionally on an entity reached
 * first through a relation attribute. Both attribute names come from the provider settings.
 * GetValue and IsEmpty run the same guards and relation lookup, but only GetValue opens the file
 * through the file system behaviour and decodes it. The value is read-only.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class CustomImageData : IAttributeValueProvider
    {
        private readonly string _imageAttribute;
        private readonly string _relationAttribute;

        /// <summary>
        /// A null settings object or a missing key leaves the matching field null. Without
        /// ImageAttribute, every read yields null and IsEmpty reports true.
        /// </summary>
        public CustomImageData(global::Evvitor.Base.Framework.FrameworkServices.Configuration.ProviderSetting<IAttributeValueProvider> settings)
        {
            if (settings != null)
            {
                _relationAttribute = settings.TryGetValue("RelationAttribute", out var relationAttribute) ? relationAttribute.Value : null;
                _imageAttribute = settings.TryGetValue("ImageAttribute", out var imageAttribute) ? imageAttribute.Value : null;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The type name must be non-blank, although it is not otherwise used here.
            if (entity == null || string.IsNullOrWhiteSpace(type))
            {
                return null;
            }

            IFileSystemBehaviour fileBehaviour = context.Behaviours.FileSystemBehaviour;
            if (fileBehaviour == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(_imageAttribute))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(_relationAttribute))
            {
                // When a relation is configured, the value comes from the related entity rather
                // than the given one. A null origin key is passed on as an empty string, and a
                // failed load gives null.
                string originKey = RelatedEntitiesContext.GetOriginKey(entity, _relationAttribute);
                entity = entity.Storage.LoadByOriginKey<IEntity>(originKey ?? string.Empty);
                if (entity == null)
                {
                    return null;
                }
            }

            LinksValue linksValue = entity.GetAttributeValue<LinksValue>(_imageAttribute);
            if (linksValue == null || linksValue.Links.IsEmpty())
            {
                return null;
            }

            try
            {
                // Only the first link is used. Any failure while opening or decoding the file is
                // swallowed and reported as no value.
                return Image.FromStream(fileBehaviour.Open(linksValue.Links.First().ToString()));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (entity == null || string.IsNullOrWhiteSpace(type))
            {
                return true;
            }

            IFileSystemBehaviour fileBehaviour = context.Behaviours.FileSystemBehaviour;
            if (fileBehaviour == null)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(_imageAttribute))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(_relationAttribute))
            {
                string originKey = RelatedEntitiesContext.GetOriginKey(entity, _relationAttribute);
                entity = entity.Storage.LoadByOriginKey<IEntity>(originKey ?? string.Empty);
                if (entity == null)
                {
                    return true;
                }
            }

            // No file is opened here, so a link to a missing or unreadable file counts as
            // non-empty even though GetValue returns null for it.
            LinksValue linksValue = entity.GetAttributeValue<LinksValue>(_imageAttribute);
            if (linksValue == null || linksValue.Links.IsEmpty())
            {
                return true;
            }

            return false;
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }
    }
}
