/*
 * Wraps encoded image bytes in a memory stream and decodes them once into an Image: EMF and WMF
 * bytes become a Metafile, any other format becomes a Bitmap. The stream stays open for the
 * object's lifetime because the decoded image is built on it. GetImageBytes returns the whole
 * buffer, and Dispose releases both the image and the stream.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Evvitor.Plugin.Document.Utilities
{
    /// <summary>
    /// Holds an encoded image together with its decoded representation.
    /// </summary>
    public sealed class ImageData : IDisposable
    {
        private MemoryStream _imageStream;

        internal ImageData(byte[] imageBytes, ImageFormat imageFormat)
        {
            _imageStream = new MemoryStream(imageBytes);
            ImageFormat = imageFormat;

            if (imageFormat == ImageFormat.Emf || imageFormat == ImageFormat.Wmf)
            {
                Image = new Metafile(_imageStream);
                return;
            }

            Image = new Bitmap(_imageStream);
        }

        #region Properties

        public Image Image { get; }

        public ImageFormat ImageFormat { get; }

        #endregion

        public void Dispose()
        {
            if (Image != null)
            {
                Image.Dispose();
            }

            if (_imageStream != null)
            {
                _imageStream.Dispose();
            }
        }

        public byte[] GetImageBytes()
        {
            return _imageStream.ToArray();
        }
    }
}
