using System.IO;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// Reads streams into byte arrays.
    /// </summary>
    public static class StreamUtility
    {
        /// <summary>
        /// The whole content of a memory stream (also after it was closed, whatever its position);
        /// for any other stream, what is left to read from its position on.
        /// </summary>
        public static byte[] ToByteArray(this Stream stream)
        {
            if (stream is MemoryStream memoryStream)
            {
                return memoryStream.ToArray();
            }

            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
