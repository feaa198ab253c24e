/*
 * Stores a rendered diagram as a file in the entity's storage and records a link to that file in a
 * links-valued attribute. The override takes the rendered stream, names and types the file, and
 * persists it. It then adds a storage link to the attribute's current value, or to a new one, and
 * writes the value back. The constructors only forward to the base class.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class RenderDiagramToFileAndLinksValueAttribute : RenderDiagramToAttribute
    {
        public RenderDiagramToFileAndLinksValueAttribute(AmlOperationSetting settings)
            : base(settings)
        {
        }

        public RenderDiagramToFileAndLinksValueAttribute(IContext context, AmlOperationSetting settings)
            : base(context, settings)
        {
        }

        internal RenderDiagramToFileAndLinksValueAttribute(IContext context, AmlOperationSetting settings, string attributeType, string formatString)
            : base(context, settings, attributeType, formatString)
        {
        }

        protected override void WriteResultToEntity(IEntity entity, string attributeType, CultureInfo culture, MemoryStream resultStream, ICanvas canvas, string format, IMethod method)
        {
            // For example, German culture and format "png" give "Rendered.de.png"; the name keeps
            // the format's original casing.
            var filename = "Rendered." + culture.TwoLetterISOLanguageName + "." + format;

            var file = entity.Storage.CreateTransientFile(filename, resultStream.ToByteArray());
            file.Extension = format.ToLower();
            file.MimeType = MimeTypeUtility.GetMIMEType(format.ToLower());
            // Picks the first method file type whose MIME types list an extension matching the
            // format, ignoring case; when none matches, the type falls back to "FTX_IMAGE".
            file.Type = method.FileTypes.FirstOrDefault(f => f.Value.MimeTypes.Any(m => m.Extension.Equals(format, System.StringComparison.OrdinalIgnoreCase))).Key ?? "FTX_IMAGE";
            entity.Storage.StoreWithDependencies(file);

            IAttributeType at;
            if (method.TryGetAttributeType(attributeType, out at))
            {
                // The culture switch happens after the file name is built, so the name keeps the
                // language code while the link is stored under the invariant culture.
                if (at.IsInvariantCulture)
                {
                    culture = CultureInfo.InvariantCulture;
                }
            }

            // Existing links are kept and the new one is appended.
            var value = entity.GetAttributeValue<LinksValue>(attributeType, culture) ?? new LinksValue();

            IFileProtocol protocol;
            _context.FileProtocols.TryGetProtocol("Storage", out protocol);
            value.AddLink(protocol, filename, file.OriginKey, file.MimeType);

            // The value is written back under the same attribute type and culture it was read
            // with.
            entity.SetAttributeValue(attributeType, culture, value);
        }
    }
}
