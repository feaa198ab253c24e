/*
 * Exercises CryptoUtility's string encryption and LicenseService's key check through their public
 * calls. The three tests share no state and can run in any order.
 */
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Utilities;
using Xunit;

namespace Evvitor.Tests
{
    public class SecurityTests
    {
        // Stored connection strings keep their credentials encrypted; the storage providers decrypt the whole string.
        [Fact]
        public void EncryptedPassword_InConnectionString_IsDecrypted()
        {
            var encrypted = "s3cret pass".ToEncrypted();

            Assert.DoesNotContain("s3cret", encrypted);
            Assert.Equal("server=db;password=s3cret pass;user id=sa", CryptoUtility.TryDecrypt("server=db;password=" + encrypted + ";user id=sa"));
            // Encrypting a value that is already encrypted returns it unchanged, so repeated
            // encryption has no effect.
            Assert.Equal(encrypted, encrypted.ToEncrypted());
        }

        [Fact]
        public void TamperedEncryptedValue_IsLeftAsItIs()
        {
            var encrypted = "secret".ToEncrypted();
            // Replaces the last two characters with AA, or with BB when they already are AA, so
            // the result always differs from the valid value.
            var tampered = encrypted.Substring(0, encrypted.Length - 2) + (encrypted.EndsWith("AA") ? "BB" : "AA");

            Assert.Equal(tampered, tampered.TryDecrypt());
        }

        // Plugins are created through EvvitorLicenseContext; without an installed key no feature is licensed.
        [Fact]
        public void WithoutInstalledKey_NoFeatureIsLicensed()
        {
            // The saved key comes back as null, and checking a feature against that null key
            // yields false instead of throwing.
            var key = new EvvitorLicenseContext().GetSavedLicenseKey(typeof(SecurityTests), null);

            Assert.Null(key);
            Assert.False(LicenseService.VerifyLicenseKeyFeature(key, "xml"));
        }
    }
}
