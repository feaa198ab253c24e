/*
 * An item counts as licensed when it names no required license, or when the license service
 * confirms that feature for the virtual license key.
 */
using System;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Security;

namespace Evvitor
{
    public static class LicenseUtility
    {
        public static bool CheckLicense<T>(this T item) where T : IRequiredLicense
        {
            return String.IsNullOrWhiteSpace(item.RequiredLicense) ||
                LicenseService.VerifyLicenseKeyFeature(LicenseService.VirtualLicenseKey, item.RequiredLicense);
        }
    }
}
