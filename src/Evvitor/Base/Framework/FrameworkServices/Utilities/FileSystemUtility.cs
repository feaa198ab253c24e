using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Paths of the context's file protocols, written "&lt;protocol key&gt;://&lt;locator&gt;" (e.g. "Storage://&lt;origin key&gt;").
    /// </summary>
    public static class FileSystemUtility
    {
        private const string ProtocolSeparator = "://";

        /// <summary>
        /// Splits a protocol path into the registered protocol that serves it and the locator inside
        /// that protocol; false for a path of no registered protocol (a disk path, a web address, a bare key).
        /// </summary>
        public static bool TryGetFileProtocol(this FileProtocols fileProtocols, string path, out string locator, out IFileProtocol fileProtocol)
        {
            locator = null;
            fileProtocol = null;
            if (fileProtocols == null || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var separator = path.IndexOf(ProtocolSeparator, StringComparison.Ordinal);
            if (separator <= 0 || !fileProtocols.TryGetProtocol(path.Substring(0, separator), out fileProtocol))
            {
                fileProtocol = null;
                return false;
            }

            locator = path.Substring(separator + ProtocolSeparator.Length);
            return true;
        }

        /// <summary>
        /// The protocol path of a locator inside the given protocol, e.g. "Storage://&lt;origin key&gt;".
        /// </summary>
        public static string GetProtocolFilename(this IFileProtocol fileProtocol, string locator)
        {
            return fileProtocol.Key + ProtocolSeparator + locator;
        }

        /// <summary>
        /// The protocol path of a link: its locator when it names no protocol (null for the default link),
        /// null when its protocol is not registered.
        /// </summary>
        public static string GetProtocolFilename(this FileProtocols fileProtocols, Link link)
        {
            if (string.IsNullOrWhiteSpace(link.FileProtocolKey))
            {
                return link.Locator;
            }

            return fileProtocols != null && fileProtocols.TryGetProtocol(link.FileProtocolKey, out var fileProtocol) ? fileProtocol.GetProtocolFilename(link.Locator) : null;
        }
    }
}
