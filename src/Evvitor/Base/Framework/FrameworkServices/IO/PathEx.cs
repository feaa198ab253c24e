/*
 * Turns an arbitrary string into a usable file name by replacing the platform's invalid file name
 * characters.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System;
using System.IO;

namespace Evvitor.Base.Framework.FrameworkServices.IO
{
    public static class PathEx
    {
        public static string SanitizeFileName(string originalFileName)
        {
            string sanitizedFileName = originalFileName;
            // Each invalid character becomes an underscore, so the length is kept; e.g. "a/b"
            // becomes "a_b", since '/' is invalid on every platform.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                sanitizedFileName = sanitizedFileName.Replace(c, '_');
            }
            return sanitizedFileName;
        }
    }
}
