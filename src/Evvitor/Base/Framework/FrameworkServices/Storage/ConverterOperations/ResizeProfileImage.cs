/*
 * Replaces an entity's profile image with a scaled-down PNG copy. Run reads the first link of the
 * ATX_PROFILE_IMAGE links value. When that link resolves to the file protocol keyed "Storage", it
 * loads the image, resizes it and adds the result as a new file with the original name and content
 * type. It then points the link's locator at the new file's key and writes the links value back to
 * the origin entity behind the proxy.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    internal class ResizeProfileImage : StorageConverter.CustomEntityOperationBase
    {
        private readonly IContext _context;

        public ResizeProfileImage(IContext context, StorageConverter.OperationSetting settings)
        {
            _context = context;
        }

        /// <summary>
        /// Returns false only when the entity has no profile image value. Otherwise it returns
        /// true, including when the link is not on the Storage protocol and nothing was resized.
        /// </summary>
        public override bool Run(IEntity entity, StorageConverter.ConverterOptions options)
        {
            IFileProtocolFile fileProtocolFile;
            var linkValue = entity.GetAttributeValue("ATX_PROFILE_IMAGE", CultureInfo.InvariantCulture);
            if (linkValue == null)
            {
                return false;
            }

            var linksValue = linkValue as LinksValue;
            var link = linksValue.Links.FirstOrDefault();
            // Resizing needs a valid context and a link whose protocol key is "Storage". Any other
            // link goes straight to the write-back with the links value unchanged.
            if (_context != null && _context.IsValid && FileSystemUtility.TryGetFileProtocol(_context.FileProtocols, link.ToString(),
                out string fileName, out IFileProtocol fileProtocol) && fileProtocol.Key == "Storage")
            {
                Stream imageDataHuge = fileProtocol.GetAsStream(fileName);
                IFileProtocolFile originalFile = fileProtocol.GetFile(fileName);
                using (var mstream = new MemoryStream())
                {
                    using (var image = Image.FromStream(imageDataHuge))
                    {
                        // The image is scaled with ResizeImage using the fixed size arguments and
                        // encoded as PNG into the memory stream. Those bytes become the new file's
                        // content.
                        var scaleImage = image.ResizeImage(255, 255);
                        scaleImage.Save(mstream, ImageFormat.Png);
                    }

                    //store on storage
                    fileProtocolFile = fileProtocol.Add(originalFile.Name,
                                                        originalFile.ContentType,
                                                        mstream.ToArray());

                    // Only the locator changes, to the new file's key. Title and protocol key are
                    // copied from the old link.
                    linksValue.UpdateLink(link, x =>
                      {
                          x.Title = link.Title;
                          x.Locator = fileProtocolFile.Key;
                          x.FileProtocolKey = link.FileProtocolKey;

                          return x;
                      });
                }
            }

            (entity as EntityProxy).OriginEntity.SetAttributeValue("ATX_PROFILE_IMAGE",
                                                            CultureInfo.InvariantCulture,
                                                            linksValue);

            return true;
        }
    }
}
