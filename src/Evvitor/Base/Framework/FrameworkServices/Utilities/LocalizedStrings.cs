using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// The LocalizedStrings class is used to manage a collection of localized strings.
    /// </summary>
    /// <remarks>The LocalizedStrings class extends the Dictionary class, using a CultureInfo key and a string value.</remarks>
    public class LocalizedStrings : Dictionary<CultureInfo, string>, ICloneable
    {
        /// <summary>
        /// Initializes a new instance of the LocalizedStrings class.
        /// </summary>
        public LocalizedStrings() : base(new CultureComparer()) { }

        /// <summary>
        /// Initializes a new instance of the LocatlizedStrings class.
        /// </summary>
        /// <param name="strings">LocalizedStrings container to copy</param>
        /// <remarks>The given instance will be copied</remarks>
        public LocalizedStrings(LocalizedStrings strings) : base(strings, new CultureComparer()) { }

        /// <summary>
        /// Copies the dictionary; the strings themselves are immutable, so the copies are
        /// independent.
        /// </summary>
        public object Clone()
        {
            return new LocalizedStrings(this);
        }

        /// <summary>
        /// Get the localized string for the given CultureInfo.
        /// </summary>
        /// <param name="culture">The CultureInfo for which to get the localized string</param>
        /// <returns>The localized string</returns>
        /// <remarks>
        /// If no localized string is provided for the given culture, the System will check if there's a string for the
        /// Invariant Culture. If that can't be found either, an empty string will be returned.
        /// </remarks>
        public string GetLocalizedString(CultureInfo culture)
        {
            string localizedString = string.Empty;
            // Lookup order is the exact culture, then its neutral language, for example "de-CH"
            // then "de", then the invariant culture.
            if (!TryGetValue(culture, out localizedString))
            {
                try
                {
                    // An unknown neutral name is ignored and the original culture is looked up
                    // again; a null culture throws before this point.
                    culture = CultureInfo.GetCultureInfo(culture.TwoLetterISOLanguageName);
                }
                catch { }
                if (!TryGetValue(culture, out localizedString))
                    TryGetValue(CultureInfo.InvariantCulture, out localizedString);
            }
            // TryGetValue sets the out value to null on a miss, so the result is normalised to an
            // empty string.
            return localizedString ?? string.Empty;
        }

        /// <summary>
        /// Cultures are compared by LCID only, so distinct CultureInfo instances for the same
        /// culture share one entry.
        /// </summary>
        private class CultureComparer : IComparer<CultureInfo>, IEqualityComparer<CultureInfo>
        {
            #region IComparer<CultureInfo> Members

            public int Compare(CultureInfo x, CultureInfo y)
            {
                if (x == null && y == null)
                    return 0;
                if (x == null)
                    return -1;
                if (y == null)
                    return 1;
                // LCIDs are small positive values, so the subtraction cannot overflow.
                return x.LCID - y.LCID;
            }

            #endregion

            #region IEqualityComparer<CultureInfo> Members

            public bool Equals(CultureInfo x, CultureInfo y)
            {
                // Null never equals anything, including another null.
                if (x == null || y == null)
                    return false;
                return x.LCID == y.LCID;
            }

            public int GetHashCode(CultureInfo obj)
            {
                if (obj == null)
                    return -1;
                return obj.LCID;
            }

            #endregion
        }
    }
}
