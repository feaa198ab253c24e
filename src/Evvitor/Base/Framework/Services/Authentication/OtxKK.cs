/*
 * Holds the string keys of the authentication object types, each equal to its constant's name; the
 * Evvitor, OAuth, SAML and standard providers each return one as ConfigurationItemType.
 */
namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Keys of the object types of the authentication configuration.
    /// </summary>
    public static class OtxKK
    {
        public const string OTX_AUTH_PROVIDER_EVVITOR = nameof(OTX_AUTH_PROVIDER_EVVITOR);
        public const string OTX_AUTH_PROVIDER_OAUTH = nameof(OTX_AUTH_PROVIDER_OAUTH);
        public const string OTX_AUTH_PROVIDER_ROOT = nameof(OTX_AUTH_PROVIDER_ROOT);
        public const string OTX_AUTH_PROVIDER_SAML = nameof(OTX_AUTH_PROVIDER_SAML);
        public const string OTX_AUTH_PROVIDER_STANDARD = nameof(OTX_AUTH_PROVIDER_STANDARD);
    }
}
