// Stands in for the byte-array extensions of Brotli.NET (namespace Brotli), which no registry serves:
// compresses and decompresses through BrotliSharpLib.
using BrotliSharpLib;

namespace Brotli
{
    public static class BrotliExtensions
    {
        /// <summary>Compresses with the given quality (0-11) and the default window of 22 bits.</summary>
        public static byte[] CompressToBrotli(this byte[] data, int quality = 5, int window = 22)
        {
            return BrotliSharpLib.Brotli.CompressBuffer(data, 0, data.Length, quality, window);
        }

        public static byte[] DecompressFromBrotli(this byte[] data)
        {
            return BrotliSharpLib.Brotli.DecompressBuffer(data, 0, data.Length);
        }
    }
}
