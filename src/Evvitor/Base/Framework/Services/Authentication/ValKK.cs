namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Keys of the selection values of the authentication attribute types.
    /// </summary>
    public static class ValKK
    {
        public const string AVTX_AUTH_USE_BASE = nameof(AVTX_AUTH_USE_BASE);
        public const string AVTX_AUTH_USE_LOCAL = nameof(AVTX_AUTH_USE_LOCAL);
        public const string AVTX_AUTH_USE_MIXED = nameof(AVTX_AUTH_USE_MIXED);
        public const string AVTX_OAUTH_PROVIDER_KEY_LINKED_IN = nameof(AVTX_OAUTH_PROVIDER_KEY_LINKED_IN);
        public const string AVTX_OAUTH_PROVIDER_KEY_MICROSOFT = nameof(AVTX_OAUTH_PROVIDER_KEY_MICROSOFT);
    }
}
