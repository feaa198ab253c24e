/*
 * Holds the string keys of the attribute types on authentication configuration items. Each
 * constant's value equals its own name through nameof, so renaming a constant changes the key that
 * is stored and compared.
 */
namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Keys of the attribute types the authentication configuration items carry.
    /// </summary>
    public static class AttrKK
    {
        public const string ATX_AUTH_INHERITANCE = nameof(ATX_AUTH_INHERITANCE);
        public const string ATX_ENABLED = nameof(ATX_ENABLED);
        /// <summary>
        /// AuthenticationServiceBase.IsAdministrative reads this as a bool with the invariant
        /// culture, and only when an item is given.
        /// </summary>
        public const string ATX_IS_ADMIN_ACCESS = nameof(ATX_IS_ADMIN_ACCESS);
        public const string ATX_IS_VISIBLE = nameof(ATX_IS_VISIBLE);
        public const string ATX_OAUTH_CLIENT_ID = nameof(ATX_OAUTH_CLIENT_ID);
        public const string ATX_OAUTH_CLIENT_SECRET = nameof(ATX_OAUTH_CLIENT_SECRET);
        public const string ATX_OAUTH_PROVIDER_KEY = nameof(ATX_OAUTH_PROVIDER_KEY);
        public const string ATX_OIDC_CLIENT_ID = nameof(ATX_OIDC_CLIENT_ID);
        public const string ATX_OIDC_CLIENT_SECRET = nameof(ATX_OIDC_CLIENT_SECRET);
        public const string ATX_SAML_GROUP_MGMT = nameof(ATX_SAML_GROUP_MGMT);
        /// <summary>
        /// SamlAuthentication.IsValid is false unless this attribute holds a non-blank string.
        /// </summary>
        public const string ATX_SAML_IDP_ENTITY_ID = nameof(ATX_SAML_IDP_ENTITY_ID);
        /// <summary>
        /// SamlAuthentication.GetReturnUrl returns this attribute's string.
        /// </summary>
        public const string ATX_SAML_SP_RETURN_URL = nameof(ATX_SAML_SP_RETURN_URL);
    }
}
