// Stands in for SyncfusionLicenseProvider of Syncfusion.Licensing (commercial, not served). The code's key
// registrations stay as written; this keeps the registered key. The replacements in this folder are built on
// DocumentFormat.OpenXml and System.IO.Compression, not on Syncfusion, so no Syncfusion licence is checked or
// granted here.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string RegisteredLicenseKey { get; private set; }

        public static void RegisterLicense(string licenseKey) => RegisteredLicenseKey = licenseKey;
    }
}
