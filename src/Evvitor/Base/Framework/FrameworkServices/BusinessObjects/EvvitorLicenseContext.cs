namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using System.Security.Permissions;

    using Evvitor.Base.Framework.Security;

    /// <summary>
    /// An implementation of <see cref="LicenseContext"/> that is able to read our virtual product key <see cref="LicenseService.VirtualLicenseKey"/>
    /// </summary>
    public sealed class EvvitorLicenseContext : LicenseContext
    {
        /// <summary>
        /// Gets the license key
        /// </summary>
        public static string LicenseKey
        {
            get
            {
                // Every instance returns the same key from LicenseService, whatever type or
                // assembly is asked about.
                return LicenseService.VirtualLicenseKey;
            }
        }

        /// <summary>
        /// Generates the saved license key for the current context.
        /// </summary>
        /// <param name="type">type for which the key is generated</param>
        /// <param name="resourceAssembly">resource assembly</param>
        /// <returns>saved license key</returns>
        public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
        {
            // Both arguments are ignored.
            return LicenseKey;
        }
    }
}
