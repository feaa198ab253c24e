/*
 * Reads a license string into typed fields and writes those fields back out in the same layout. A
 * '#' separates a readable display part from an opaque crypt part. The display part is split on
 * '=' into segments: the first two are read by position, and the rest by their leading letter (E
 * for expiry, V for version, languages and feature level, M for modules). Parse is the only way to
 * get an instance, and it fills only the fields whose segments are present.
 */
namespace Evvitor.Base.Framework.Security {
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Fields stay at their defaults when their segment is absent: null Languages and Modules, null
    /// ExpirationDate, and zero for the numbers.
    /// </summary>
    internal sealed class LicenseKey {
        #region Fields

        private const char CRYPT_DELIMITER = '#';
        private const char DATE_DELIMITER = '.';
        private const char KEY_DELIMITER = '=';
        #endregion
        #region Init
        private LicenseKey() {
        }
        #endregion
        #region Internal Properties

        internal String AppType;
        internal Int32 ArchitectFeatureLevel;
        /// <summary>
        /// Holds the raw text after the '#'. It is kept as is and appended again by ToString.
        /// </summary>
        internal String CryptPart;
        /// <summary>
        /// Holds the raw text before the '#', from which every other field is parsed.
        /// </summary>
        internal String DisplayPart;
        internal String EnterpriseName;
        internal DateTime? ExpirationDate;
        internal CultureInfo[] Languages;
        internal String LicenseNumber;
        internal Int32 MaxSupportedVersion;
        internal String[] Modules;
        #endregion
        #region Methods

        /// <summary>
        /// Takes a segment of the form E&lt;month&gt;.&lt;year&gt;, drops the leading E and splits
        /// the rest on '.'. Any count of parts other than two leaves the date unset. Non-numeric
        /// parts or an out-of-range month are caught and ignored, which also leaves ExpirationDate
        /// null. The day is always set to the first of the month.
        /// </summary>
        private static void SetExpirationDate(LicenseKey licenseKey, String temp) {
            String[] parts = temp.Substring(1).Split(DATE_DELIMITER);

            if (parts.Length == 2) {
                try {
                    Int32 month = Int32.Parse(parts[0]);
                    Int32 year = Int32.Parse(parts[1]);
                    licenseKey.ExpirationDate = new DateTime(year, month, 1);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Languages and Modules are enumerated without a null check, so a key that had no V or no
        /// M segment throws here. The E segment is written only when a date is set.
        /// </summary>
        public override String ToString() {
            StringBuilder str = new StringBuilder();
            str.Append(AppType);
            str.Append(LicenseNumber);
            str.Append(KEY_DELIMITER);
            str.Append(EnterpriseName);
            str.Append(KEY_DELIMITER);
            if (ExpirationDate != null) {
                str.AppendFormat("E{0:D2}{1}{2:D4}", ExpirationDate.Value.Month + 1, DATE_DELIMITER, ExpirationDate.Value.Year);
                str.Append(KEY_DELIMITER);
            }

            str.AppendFormat("V{0}x", MaxSupportedVersion);
            foreach (CultureInfo ci in Languages) {
                str.AppendFormat("L{0}", ci.TwoLetterISOLanguageName);
            }

            str.AppendFormat("F{0}", ArchitectFeatureLevel);

            str.Append(KEY_DELIMITER);
            foreach (String t in Modules) {
                str.AppendFormat("M{0}", t);
            }

            str.Append(CRYPT_DELIMITER);
            str.Append(CryptPart);

            return str.ToString();
        }

        /// <summary>
        /// Returns null only for a wrong number of '#' separators. Malformed segments after that
        /// either throw (a bad version number or culture name) or are silently skipped (a bad
        /// date).
        /// </summary>
        internal static LicenseKey Parse(String s) {
            LicenseKey licenseKey = new LicenseKey();

            String[] parts = s.Split(CRYPT_DELIMITER);

            // Exactly one '#' is required. Both a missing separator and a second one reject the
            // whole key.
            if (parts.Length != 2) {
                return null;
            }

            licenseKey.DisplayPart = parts[0];
            licenseKey.CryptPart = parts[1];

            String[] displayParts = licenseKey.DisplayPart.Split(KEY_DELIMITER);

            // Segment 0 is always the license number and segment 1 the enterprise name. Every
            // later segment is recognized only by its first letter, so their order does not
            // matter, and a later segment with the same prefix overwrites an earlier one.
            foreach ((string x, int i) in displayParts.Select((x, i) => (x, i))) {
                switch (i) {
                    case 0: {
                        licenseKey.AppType = String.Empty;
                        licenseKey.LicenseNumber = x;
                        break;
                    }
                    case 1:
                        licenseKey.EnterpriseName = x;
                        break;
                    default: {
                        if (x.StartsWith("E")) {
                            SetExpirationDate(licenseKey, x);
                        }
                        else if (x.StartsWith("V")) {
                            // Nine is the feature level used when the V segment carries no F
                            // suffix.
                            licenseKey.ArchitectFeatureLevel = 9;
                            String xTrim = x;
                            // Only a single-digit level is recognized, because the F must be the
                            // second-to-last character. A non-digit there makes TryParse store 0.
                            // The suffix is cut off before the languages are split out.
                            if (xTrim[xTrim.Length - 2] == 'F') {
                                Int32.TryParse(xTrim[xTrim.Length - 1].ToString(), out licenseKey.ArchitectFeatureLevel);
                                xTrim = xTrim.Substring(0, xTrim.Length - 2);
                            }

                            String[] versionAndLanguages = xTrim.Split('L');
                            // The substring drops the leading V and the last character of the
                            // first part. Example: "V12xLdeLenF3" gives level 3, then the parts
                            // "V12x", "de" and "en", so the version is 12 and the languages are de
                            // and en.
                            licenseKey.MaxSupportedVersion =
                                Int32.Parse(
                                    versionAndLanguages[0].Substring(1, versionAndLanguages[0].Length - 2)); //ermitteln, welche Ausbaustufe
                            licenseKey.Languages = new CultureInfo[versionAndLanguages.Length - 1];
                            for (Int32 j = 1; j < versionAndLanguages.Length; j++) {
                                licenseKey.Languages[j - 1] = CultureInfo.GetCultureInfo(versionAndLanguages[j]);
                            }
                        }
                        else if (x.StartsWith("M")) {
                            //Zugelassene Module
                            licenseKey.Modules = x.Split(new[] { 'M' }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        break;
                    }
                }
            }

            return licenseKey;
        }
        #endregion
    }
}
