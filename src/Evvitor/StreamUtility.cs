using System.IO;

namespace Evvitor
{
    /// <summary>
    /// Helpers for streams.
    /// </summary>
    public static class StreamUtility
    {
        /// <summary>
        /// The bytes from the stream's current position to its end; a memory stream gives all its bytes.
        /// </summary>
        public static byte[] ToByteArray(this Stream stream)
        {
            if (stream is MemoryStream memoryStream)
            {
                return memoryStream.ToArray();
            }

            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
