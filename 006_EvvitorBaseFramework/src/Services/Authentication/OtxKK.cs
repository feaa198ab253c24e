namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Keys of the object types of the authentication configuration.
    /// </summary>
    public static class OtxKK
    {
        public const string OTX_AUTH_PROVIDER_ROOT = nameof(OTX_AUTH_PROVIDER_ROOT);
    }
}
