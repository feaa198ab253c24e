namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Keys of the attribute types the authentication configuration items carry.
    /// </summary>
    public static class AttrKK
    {
        public const string ATX_AUTH_INHERITANCE = nameof(ATX_AUTH_INHERITANCE);
        public const string ATX_OAUTH_CLIENT_ID = nameof(ATX_OAUTH_CLIENT_ID);
        public const string ATX_OAUTH_CLIENT_SECRET = nameof(ATX_OAUTH_CLIENT_SECRET);
        public const string ATX_OAUTH_PROVIDER_KEY = nameof(ATX_OAUTH_PROVIDER_KEY);
        public const string ATX_OIDC_CLIENT_ID = nameof(ATX_OIDC_CLIENT_ID);
        public const string ATX_OIDC_CLIENT_SECRET = nameof(ATX_OIDC_CLIENT_SECRET);
    }
}
