namespace Evvitor.Base.Framework.Security {
    using System;
    using System.Linq;
    using System.Web.Configuration;

    /// <summary>
    /// Checks the product licence key: a feature (a module such as "xml", "dx", "di" or "am") is
    /// licensed only by a key that parses, has not expired, lists the module and whose signature
    /// part is verified.
    /// </summary>
    public static class LicenseService {
        #region Fields

        private const String LICENSE_KEY_SETTING = "EVVITOR_LICENSE_KEY";
        #endregion
        #region Properties

        /// <summary>
        /// Gets the licence key installed for this application (the application setting
        /// EVVITOR_LICENSE_KEY), or null when none is installed.
        /// </summary>
        public static String VirtualLicenseKey {
            get {
                String key = WebConfigurationManager.AppSettings[LICENSE_KEY_SETTING];
                return String.IsNullOrWhiteSpace(key) ? null : key.Trim();
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Returns whether the key licenses the feature. A blank or malformed key, an expired key
        /// (it holds through the month it names), a key without the feature's module and a key
        /// whose signature part cannot be verified license nothing.
        /// </summary>
        public static Boolean VerifyLicenseKeyFeature(String key, String feature) {
            if (String.IsNullOrWhiteSpace(key) || String.IsNullOrWhiteSpace(feature)) {
                return false;
            }

            LicenseKey licenseKey;
            try {
                licenseKey = LicenseKey.Parse(key.Trim());
            }
            catch (Exception) {
                // Parse throws on a malformed version or language part.
                return false;
            }

            if (licenseKey == null || String.IsNullOrEmpty(licenseKey.CryptPart)) {
                return false;
            }

            if (licenseKey.ExpirationDate != null && DateTime.Today >= licenseKey.ExpirationDate.Value.AddMonths(1)) {
                return false;
            }

            if (licenseKey.Modules == null || !licenseKey.Modules.Contains(feature.Trim(), StringComparer.OrdinalIgnoreCase)) {
                return false;
            }

            return VerifyCryptPart(licenseKey);
        }

        /// <summary>
        /// Verifies the signature part of a key against its display part. How that part is signed
        /// is not known to this code base, so no signature can be verified and no key is accepted.
        /// </summary>
        private static Boolean VerifyCryptPart(LicenseKey licenseKey) {
            return false;
        }
        #endregion
    }
}
