/*
 * Grants licences for the two AML importers. GetLicense returns an AmlLicense only when the saved
 * key for the requested importer type passes the "am" feature check; otherwise it returns null or
 * throws a LicenseException, depending on allowExceptions. CreateLicense builds a licence straight
 * from a key, without that check.
 */
using System;
using System.ComponentModel;
using Evvitor.Base.Framework.Security;
using Evvitor.Plugin.AmlSerialization;

namespace DorlaNia.Common.AmlSerialization
{
    public sealed class AmlLicenseProvider : LicenseProvider
    {
        public static License CreateLicense(string licenseKey)
        {
            return new AmlLicense(licenseKey);
        }

        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            AmlLicense returnedLicense = null;
            Exception exception = null;

            try
            {
                // A null context or type, an instance that is not of the type, or any other type
                // yields no licence.
                if (context != null && type != null && type.IsInstanceOfType(instance))
                {
                    var licenseKey = context.GetSavedLicenseKey(type, null);

                    if (type == typeof(AmlConvertingImporter) || type == typeof(AmlImporter))
                    {
                        if (LicenseService.VerifyLicenseKeyFeature(licenseKey, "am"))
                        {
                            returnedLicense = new AmlLicense(licenseKey);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // The error is kept, not rethrown. It surfaces only as the inner exception when
                // allowExceptions is true; otherwise the caller just gets null.
                exception = error;
            }

            if (allowExceptions && returnedLicense == null)
            {
                if (exception != null)
                {
                    throw new LicenseException(type, instance, exception.Message, exception);
                }

                throw new LicenseException(type, instance);
            }

            return returnedLicense;
        }
    }

    internal sealed class AmlLicense : License
    {
        private readonly string _licenseKey;

        internal AmlLicense(string licenseKey)
        {
            _licenseKey = licenseKey;
        }

        public override string LicenseKey
        {
            get { return _licenseKey; }
        }

        public override void Dispose()
        {
        }
    }
}
