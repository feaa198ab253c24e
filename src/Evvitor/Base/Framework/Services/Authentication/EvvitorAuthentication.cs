using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Login through the OpenID Connect authentication service named by the application setting
    /// EvvitorAuthServiceUrl, with the client id registered there.
    /// </summary>
    public class EvvitorAuthentication : AuthenticationServiceBase
    {
        public override string ConfigurationItemType => OtxKK.OTX_AUTH_PROVIDER_EVVITOR;

        public override bool IsValid(IContext context, IItem configurationItem)
        {
            var authProvider = new AuthProviderData(configurationItem, this);

            return !string.IsNullOrWhiteSpace(authProvider.GetOidcAuthority())
                   && !string.IsNullOrWhiteSpace(authProvider.GetOidcClientId());
        }
    }
}
