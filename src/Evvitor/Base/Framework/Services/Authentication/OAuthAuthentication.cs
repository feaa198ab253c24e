using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Login through an OAuth account provider (LinkedIn or Microsoft) with the client id and
    /// secret registered there.
    /// </summary>
    public class OAuthAuthentication : AuthenticationServiceBase
    {
        public override string ConfigurationItemType => OtxKK.OTX_AUTH_PROVIDER_OAUTH;

        public override bool IsValid(IContext context, IItem configurationItem)
        {
            var authProvider = new AuthProviderData(configurationItem, this);

            return authProvider.GetOAuthProviderKey() != null
                   && !string.IsNullOrWhiteSpace(authProvider.GetOAuthClientId())
                   && !string.IsNullOrWhiteSpace(authProvider.GetOAuthClientSecret());
        }
    }
}
