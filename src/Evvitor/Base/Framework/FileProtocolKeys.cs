namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Protocol keys of supported files.
    /// </summary>
    public static class FileProtocolKeys
    {
        /// <summary>
        /// BASE64 file key.
        /// </summary>
        public const string BASE64 = "Base64";

        /// <summary>
        /// CACHE file key.
        /// </summary>
        public const string CACHE = "Cache";

        /// <summary>
        /// DATA file key.
        /// </summary>
        public const string DATA = "Data";

        /// <summary>
        /// STORAGE file key.
        /// </summary>
        public const string STORAGE = "Storage";
    }
}
