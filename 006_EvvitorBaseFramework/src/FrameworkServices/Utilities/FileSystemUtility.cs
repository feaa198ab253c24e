using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;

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
    }
}
