using System;

namespace Evvitor
{
    /// <summary>
    /// String helpers that newer frameworks have and .NET Framework 4.8 lacks.
    /// </summary>
    public static class StringUtility
    {
        /// <summary>
        /// Whether the text holds the value under the given comparison (string.Contains with a
        /// StringComparison, as filters and mention providers search case-insensitively).
        /// </summary>
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return source.IndexOf(value, comparisonType) >= 0;
        }

        /// <summary>
        /// The format string filled with the arguments (string.Format as an extension of the
        /// format, with the current culture).
        /// </summary>
        public static string FormatWith(this string format, params object[] args)
            => string.Format(format, args);
    }
}
