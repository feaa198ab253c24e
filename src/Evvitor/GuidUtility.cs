using System;

namespace Evvitor
{
    /// <summary>
    /// The short text form of a GUID: its 16 bytes as URL-safe Base64 without padding (22 characters).
    /// </summary>
    public static class GuidUtility
    {
        public static string ToShortGuidString(this Guid guid)
        {
            return Convert.ToBase64String(guid.ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);
        }

        /// <summary>
        /// The short GUID string of the MD5 hash of the UTF-8 text: a stable key of 22 characters
        /// that does not show the text (e.g. of a connection string).
        /// </summary>
        public static string ToShortGuidStringFromMD5Hash(this string value)
        {
            return new Guid(Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility.GetMD5Hash(value)).ToShortGuidString();
        }

        /// <summary>
        /// The GUID of a short GUID string; a text that is no short GUID throws a <see cref="FormatException"/>.
        /// </summary>
        public static Guid FromShortGuidString(string shortGuid)
        {
            if (shortGuid == null || shortGuid.Length != 22)
            {
                throw new FormatException("A short GUID has 22 characters.");
            }

            return new Guid(Convert.FromBase64String(shortGuid.Replace('_', '/').Replace('-', '+') + "=="));
        }
    }
}
