using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Login with user name and password against the users of the storage (form login). It needs
    /// no setting beyond its configuration item.
    /// </summary>
    public class StandardAuthentication : AuthenticationServiceBase
    {
        public override string ConfigurationItemType => OtxKK.OTX_AUTH_PROVIDER_STANDARD;

        public override bool IsValid(IContext context, IItem configurationItem)
            => configurationItem != null;
    }
}
