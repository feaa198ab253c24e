using System;
using System.ComponentModel;
using System.Reflection;
using Evvitor.Base.Framework.Security;

namespace Evvitor.Plugin.XmlSerialization
{
    /// <summary>
    /// License provider to verify the validity of the license for the xml importer.
    /// </summary>
    internal class XmlLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Calcultes license.
        /// </summary>
        /// <param name="context">The license context.</param>
        /// <param name="type">The type of the license request.</param>
        /// <param name="instance">The instance of the license request.</param>
        /// <param name="allowExceptions">Defines the method to issue exceptions for errors during license acquisition. True indicates exceptions should be issued, false indicates custom error handling should be used.</param>
        /// <returns>The license.</returns>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            // default license is null
            XmlLicense license = null;

            // this is the exception if allowExceptions and a problem creating the license
            Exception e = null;
            try
            {
                // IsInstanceOfType is false for a null instance, so a request without an instance
                // never yields a licence.
                if (context != null
                    && type != null
                    && type.IsInstanceOfType(instance))
                {
                    // get key saved at design time by a component that needs a license
                    var key = context.GetSavedLicenseKey(type, null);

                    // Only XmlImporter is licensed here; any other type falls through to the
                    // refusal below even with a valid key.
                    if (type == typeof(XmlImporter))
                    {
                        // A key that validates but lacks the "xml" feature is refused like a
                        // missing key.
                        if (LicenseService.VerifyLicenseKeyFeature(key, "xml"))
                        {
                            license = new XmlLicense(key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are kept rather than rethrown so the allowExceptions rule decides whether
                // the caller sees them.
                e = ex;
            }

            // Without exceptions, every failure path ends in a null return, which LicenseManager
            // callers treat as "no licence". When the caller asks for exceptions, any caught
            // error's message and the error itself are passed on.
            if (allowExceptions && license == null)
            {
                // message handled by DesigntimeLicenseContext.CreateLicenseException
                if (e != null)
                    throw new LicenseException(type, instance, e.Message, e);
                else
                    throw new LicenseException(type, instance);
            }

            return license;
        }
    }
}
