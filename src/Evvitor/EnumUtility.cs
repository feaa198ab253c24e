using System;
using System.Collections.Generic;

namespace Evvitor
{
    /// <summary>
    /// Helpers for enumeration values.
    /// </summary>
    public static class EnumUtility
    {
        /// <summary>
        /// The greater of two enumeration values, compared by their underlying numbers.
        /// </summary>
        public static T Max<T>(T first, T second) where T : struct, Enum
        {
            return Comparer<T>.Default.Compare(first, second) >= 0 ? first : second;
        }
    }
}
