/*
 * Holds read-only license descriptions. A shared base keeps a key, a display title and the
 * resource key of the license text, each set once through the constructor. LicenseInformation adds
 * one more string, AppendedLicenseKey, while AppendedLicenseInformation adds nothing to the base.
 */
namespace Evvitor.Web.Interfaces
{
    public class AppendedLicenseInformation : LicenseInformationBase
    {
        public AppendedLicenseInformation(string key, string title, string licenseTextResourceKey)
            : base(key, title, licenseTextResourceKey)
        {
        }
    }

    public class LicenseInformation : LicenseInformationBase
    {
        public LicenseInformation(string key, string title, string licenseTextResourceKey, string appendedLicenseKey)
            : base(key, title, licenseTextResourceKey)
        {
            AppendedLicenseKey = appendedLicenseKey;
        }
        
        public string AppendedLicenseKey
        {
            get;
            private set;
        }
    }

    public abstract class LicenseInformationBase
    {
        public LicenseInformationBase(string key, string title, string licenseTextResourceKey)
        {
            // Values are stored as given, with no null or empty checks.
            Key = key;
            Title = title;
            LicenseTextResourceKey = licenseTextResourceKey;
        }

        public string Key
        {
            get;
            private set;
        }

        public string LicenseTextResourceKey
        {
            get;
            private set;
        }

        public string Title
        {
            get;
            private set;
        }
    }
}
