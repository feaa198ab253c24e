/*
 * Checks two parts of sign-in. The first test stores a user in a .symx file and opens a storage
 * context over it. It then calls two non-public steps of EvvitorExternalAuthorizeService by
 * reflection: first the claims are applied to the user, then membership is updated. Finally it
 * reopens the file to check that the claimed values were written to disk. The remaining tests give
 * CertManager.VerifyRequestSigningCertificate PKCS#12, DER and non-certificate bytes, with and
 * without requiring a private key, and check which ones it accepts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web.Services;
using Xunit;

namespace Evvitor.Tests
{
    /// <summary>
    /// Has no shared fixture or Dispose; each test builds and removes its own folder, storage and
    /// thread context.
    /// </summary>
    public class AuthenticationTests
    {
        // Self-signed test certificates (CN=sp, RSA 1024): valid 2026-2046 as PKCS#12 with its key and as DER without it;
        // expired (2020-2021) as PKCS#12 with its key.
        private const string ValidPfx =
            "MIIFiQIBAzCCBU8GCSqGSIb3DQEHAaCCBUAEggU8MIIFODCCAjcGCSqGSIb3DQEHBqCCAigwggIkAgEAMIICHQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIGIhUiaXmQYQCAggAgIIB8FJRFbOtOsAmXlRSiwHT1uFixISR7yGbEwMuGVgwvZ2gSuk1Wuzkt4pC"
            + "Jow9cMc0Ymfg3efIzIzuZgUBZKvBbVxPjXWmifCynLQf6GKzotfXSf+5cq/kB/PvXG8nIafzDi96ENL6oP3wBK9fQzQhxWN3hfPS"
            + "9Cn9ExZsraTXcmiq9ECvdolvSRE3Nrx888nO+BwCb6AAhClKh71CVDE5JOGLruu8SNui2plvhG9wqPpYcmp0q0zSUyD1UgDTKIa+"
            + "X8uO+4xS8VdpC1aLoNQDUj9gPx3pSoC1O3BBxJGP5Rd74We0cSi/XvmCjDVMZVjnP4OaYW86CBf38cUru9yzkYOAmyukNGDgjH4G"
            + "hZfo7M6AreaNxzoW3stS1DvnUCuxtS70VEDI6YSrbcIRKQEeXl4AAPCuWNb9YLQ8u++ffHlT6AIq7LlkQTzFyqUxJmPC5YTpfU4k"
            + "+kNSWMmhnciuKizpWEm63MiOxW21986/NUtmqGPLgur7yTlW6gVAeRUi+hy+1Ulwfub9e3BLxeNicGckjQzFuw7ldQ4n5R356S3/"
            + "ZnOJ3WwVug63LMMsxHgU86UtYBn78aXsUbfXpBSu7kVDG419aYt8Z+yCm2e03ftS1kPTMZ3HE8xwWfvHyVbODMYSTBwhlSIUGGZD"
            + "Oij27C8wggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQI"
            + "WfgzCHOtBnoCAggABIICgGK0IzsxRaYP+G13vX74ziR7cJ4IKby8uLXGsW4M/6M47WA9WptAOEI9KnkRpMebw/gQqqXtxGBlIa57"
            + "k+d6PNKwuY2tdJ6B0E17xmbT94IVrC6oS40Z/gPY8wo4Yv/NWm6fkGJ7TKv8EorgdAG68KL9SdDutykjTmQR3F9vwAeVZrqpW7Np"
            + "dqOdFJYyP0ULWLDqDvCCW0/uJNAqOPNUlUoOaOCPxdZyrhloECmuHop820UGPvLnxTpkYqnCCz4tLbHHNj+660Pc8ejS0yIE2F8x"
            + "kspTaHpGuk73pyL6vtYR4cI1xsoA1DtZNLBO8BvIq62zom5tgUnrG24rU6ptuo87gtlfepNvGsE4rJ8KnV62RGKVrvw4zd3xIGVx"
            + "Pjl2sv+vv6cdWWvRDYno5jQxY7fIpiZ3HNHrDWrNlqfhjzzpw8P/Rc1+85R9UCuV4zJmh1fUlRvQrVUECHafcKcJKbc3p0mAxqqv"
            + "vzKFWQav4QLTv0VNMRENerXUxSOnHbbUzxMXjT5CfEJKfY/yz23mWT6o2VZXsaeHF45m91E9mnhNkeQej8nQEDxx9QuXAfP3bWuM"
            + "ygwINe2LUN+n02PiNr0uOQczwotTiA5n/Kcs/5k6xP4jOscp7eL21ai3ID3pg1om5yt7RsojUnhhBFH+Ne+Y7K5Bdej2wwFXJP/U"
            + "qvO+zTHxR/h/AaPoDF4l5KI2/wa8b3kOpsATdOBPrbTKIqz7bUtLpwaNGCQWYM2dEDXLmmgr6DZIHsdjN9LGH89aOstS+X9vwiUS"
            + "pXFimcipUNfJ2dXYk2bVGXcmAukBLtlgoPr309m9lI/Uu/WbLd2oXO/DGePHuA+iSm6sw9rrQBAxJTAjBgkqhkiG9w0BCRUxFgQU"
            + "QS47YcRdRVVPt5Y9dPjbWllUbv4wMTAhMAkGBSsOAwIaBQAEFJAu5pfBljJ2+qfmG6ab0fNBNVdsBAhNERyVo2foIAICCAA=";

        /// <summary>
        /// Holds no private key, so it shows that the last argument of
        /// VerifyRequestSigningCertificate decides acceptance: refused when true, accepted when
        /// false.
        /// </summary>
        private const string ValidCer =
            "MIIBjTCB96ADAgECAgEBMA0GCSqGSIb3DQEBCwUAMA0xCzAJBgNVBAMMAnNwMB4XDTI2MDEwMTAwMDAwMFoXDTQ2MDEwMTAwMDAw"
            + "MFowDTELMAkGA1UEAwwCc3AwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAKf9d7nxKaSGf+Tzq9HDMz9YSZMOLI1bPqLAKhpu"
            + "kXaWlhq5cdIgfNy9WQpVirBAP7iBJ7QlKA/aiw21OJyAGxBAR25KPGgWvQmLnLqugJEk2s20KEMavJRbaWVcKzGZ1Tks/thA86dM"
            + "YObOOw4zNtalqJWxx32L+I9T4FTXLdC3AgMBAAEwDQYJKoZIhvcNAQELBQADgYEAoVmjTdEgNXourPcZK6UVRI56HagIrBpLSgB/"
            + "5kBPTUb6bzCwPAkpG2DEJcUlCCoZj58mXcoWcQsL6wKVmVcnavKr6o1NEUWHttp5jPuV/lOjCtw+EjghpLY9X95SK3VOF0djc8y1"
            + "FfxAE0I7eYAwvfyyhMAXJZqKhr4guN5v6tk=";

        /// <summary>
        /// Carries a private key like ValidPfx, so its refusal with the key required is not due to
        /// a missing key.
        /// </summary>
        private const string ExpiredPfx =
            "MIIFiQIBAzCCBU8GCSqGSIb3DQEHAaCCBUAEggU8MIIFODCCAjcGCSqGSIb3DQEHBqCCAigwggIkAgEAMIICHQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIjjMrEwiGThICAggAgIIB8Fr8D2MZvyBKSkzJu+egCo8iKL9z18F0o75+HV18ci6HQ3/slyjEGkqJ"
            + "T2bpmqLJlyWcohn3Y6LBmImfwYRVAchhGq+RkL6EXc3n9gYknN3k57b9fjzNY5Dq4pcXHkg/TwWKsGpyFb8XkrNxA19tAMutiiQ7"
            + "OCG24HYiTJ93WX+U4iSQdtMHdFWYZeyU8CJpqMbqiTzqOGYBUzzj/KH/05MVgknkk9w5aLIOu9UNAAoCIinDNYbbzXFqMsuKo45w"
            + "k28SnFetYKL8QEfo3c2DRJETah+gfXXac6XDQTKckPGPdzziQQPAimvxtaHKdvGEmzEIWUaynekSAmLAl2M6zEWeI/+k2qub95Bw"
            + "k+8D/cxOe9fGXzTj0EFb29glweh69ve2T/cU/opcXBy/0nC1NKBE8Hbu2dfiEsfZo7yw1Od45Rg3Zgkp+SrtXYTi3RXq8CUyq+WC"
            + "V1VwCpVDZ+GLBxMjJVzXvUP1g+dU3MIp3vw4AsONp45TuGeJ3gLkUBSmibtMS3TdkC5a81TNOMYRGOWsp3WAaETpe+dbHtXHgtjS"
            + "zlwX6BASYk/drqC9ZeCQ8cAwVZCmFISsOqWMZWDYHznWYwIgv0twot/oCSqqgfKtGyXYyWfyhDXfeIp3JuDxl/ybdn8KdXy6jFLT"
            + "WaeoG+gwggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQI"
            + "h2Dee0QpXFYCAggABIICgLaeYtwak/lJht+3scXrv/9G85lGSFCVF6HlMs+r8Dh1HNWKCXa0OXyA/qWnGGZWfXM73dCgvnz8M9lG"
            + "MY1tYjiHeuYclN9GGSQJPm8cJDB8W60395L5TpKb4SWEJ/N+dCfquSCUrFL0sKXslOuNiQdBFPNuYTTOWCfqhI4y9S7J1ilpkkKg"
            + "3DJUFBAe92KUO+Thtz1+Bw7RlnlSQX6HOMfduJ2Vs1cTR8SpMMwrn9DsZoQX9Q43WzIfcwyxKGDk7kHlNf9ZlgvHaQkiN2F1QQ8w"
            + "aruAyf9hBcWDq+59O+9tK7Y7lkzaM6CLBs99KlMeXcKsNWbAeFMcp+debZkao8rYT7g5/eUiVLBRjbN77S+JNzLvyf6eW3lcPnWI"
            + "W/xkupOMlqh03/jK+RTqzW/pKRpHqneKduAaxD7ORRq1/qfW80ZtreEyyQoJdDu8On6+JE6tmki3iQjWrOGT9DbgnXiNsaP2YBkJ"
            + "og+qgrPZYgzW5zDRgi4U2kLCRVW8Jss0zyh258XTFMhTwFgpbUyWpxaweTdOXYXkOe4V4zlDh0uKyxsZgxZND8CQkOl8XO1kDr6l"
            + "lAsWS464lgnIZaz/WJPc426+CzbnVxgeVECTzBGuzzZv7Ea5qKq+fih9XtxdeyNtmrmJj4v96B/EsQcWJZV7zffTZmkS+wbUvKI9"
            + "uyHRbj3twDmLuiPiGVKOSV5X0A6wC3GD2DPCkyVZ16OXuOitiXXQQEzoEumf3CAKjLxLtbDfxlaHs8xDS5/RUtzF5wICyprdLVez"
            + "f3XdK50iMTgKI2pO8Q+p9tR2eZ0OlWiKbkAoJzoRAKVAZNqmCxL+gQSNE9IQOiY8hrBIuv0ofzIxJTAjBgkqhkiG9w0BCRUxFgQU"
            + "eUI8PElR+12qyISTL/7ZJKW7RVcwMTAhMAkGBSsOAwIaBQAEFEJ0Xu8FwpBS1pi//Rm8hjRdM0cpBAiljgJaUwOSlAICCAA=";

        // The users' attributes that a sign-in's claims set.
        private const string USER_METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""ATX_FIRST_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LAST_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_PROFILE_EMAIL"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
</MXML>";

        // A sign-in through the Evvitor provider without group management (EvvitorExternalAuthorizeService.AuthorizeCore:
        // the claims onto the stored user, then the membership update): the name and e-mail the claims bring are in the
        // .symx file afterwards.
        [Fact]
        public void EvvitorSignIn_WithoutGroupManagement_SavesTheClaimedNameAndEmail()
        {
            // Registered as AreaTests does before a file storage is created.
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            // A fresh folder for each run, so no file left by another run can be reopened; the
            // finally block deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "auth-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "users.symx");
            try
            {
                // Made without backups here; the reopened storage below uses the default.
                var storage = PluginExtensions.CreateFileStorage(path, noBackup: true);
                MvcTestHost.Configure(storage, USER_METHOD);
                var key = MvcTestHost.User(storage, "jane", "ATX_ROLE_VIEWER");
                // Writes the configured user to the file and asserts the write succeeded.
                Assert.True(storage.Save());
                // The usings dispose in reverse order: context first, then the thread context, and
                // the storage last.
                using (storage)
                using (ThreadManager.CreateCurrentThreadContext())
                using (var context = MvcTestHost.Context(storage))
                {
                    // Loaded through the context's storage, the same object the service's steps
                    // then change.
                    var user = context.Storage.LoadByOriginKey<IUser>(key);
                    // Only e-mail and surname are claimed, so only ATX_LAST_NAME and
                    // ATX_PROFILE_EMAIL are checked afterwards.
                    var claims = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Email, "jane@example.com"), new Claim(ClaimTypes.Surname, "Doe") });
                    var service = new EvvitorExternalAuthorizeService();
                    // Claims go onto the user before the membership update below, which receives
                    // the same claims as a list.
                    Call(service, "ApplyClaims", claims, user);
                    Call(service, "UpdateMembershipAndAppRoles", user, claims.Claims.ToList(), new AuthProviderData(null, new EvvitorAuthentication()), context);
                }

                // A second storage over the same path, so the values read come from the file and
                // not from the user object changed above.
                using (var reopened = PluginExtensions.CreateFileStorage(path))
                {
                    var user = reopened.LoadByOriginKey<IUser>(key);
                    Assert.Equal("Doe", user.GetAttributeValue<string>("ATX_LAST_NAME"));
                    Assert.Equal("jane@example.com", user.GetAttributeValue<string>("ATX_PROFILE_EMAIL"));
                }
            }
            finally
            {
                // Only IOException is swallowed, so a folder that cannot be deleted does not fail
                // the test; other exceptions still propagate.
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Finds a non-public instance or static method by name alone. An overloaded name makes
        /// GetMethod throw AmbiguousMatchException, and a missing name makes it return null, so
        /// Invoke fails with NullReferenceException. An exception thrown inside the invoked method
        /// arrives wrapped in TargetInvocationException.
        /// </summary>
        private static void Call(object service, string method, params object[] arguments)
        {
            service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(service, arguments);
        }

        // The SAML request-signing certificate (ATX_SAML_AUTH_REQ_SIGN_CERT) is taken with the private key that signs.
        [Fact]
        public void RequestSigningCertificate_WithPrivateKey_IsTaken()
        {
            // The last argument true requires a private key, as the DER cases in the next test
            // show.
            Assert.True(new CertManager().VerifyRequestSigningCertificate(Convert.FromBase64String(ValidPfx), out var certificate, true));
            // Confirms the certificate handed back is the one that includes the key, not a copy
            // without it.
            Assert.True(certificate.HasPrivateKey);
        }

        [Fact]
        public void RequestSigningCertificate_WithoutPrivateKey_OrExpired_OrNoCertificate_IsRefused()
        {
            // One manager serves all four cases, and the out variable is reused between them.
            var manager = new CertManager();

            // DER bytes with the key required: refused, and the out certificate is null.
            Assert.False(manager.VerifyRequestSigningCertificate(Convert.FromBase64String(ValidCer), out var certificate, true));
            Assert.Null(certificate);
            // The same bytes without requiring a key: accepted.
            Assert.True(manager.VerifyRequestSigningCertificate(Convert.FromBase64String(ValidCer), out certificate, false));
            // Refused even though a key is present; the certificate out value is not checked here.
            Assert.False(manager.VerifyRequestSigningCertificate(Convert.FromBase64String(ExpiredPfx), out certificate, true));
            // Three bytes that are no certificate are refused rather than throwing, and leave the
            // out value null.
            Assert.False(manager.VerifyRequestSigningCertificate(new byte[] { 1, 2, 3 }, out certificate, true));
            Assert.Null(certificate);
        }
    }
}
