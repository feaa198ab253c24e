using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Login through a SAML identity provider. The identity provider is named by its entity id;
    /// its sign-on address defaults to that id (AuthConfig.GetIdentityProvider).
    /// </summary>
    public class SamlAuthentication : AuthenticationServiceBase
    {
        public override string ConfigurationItemType => OtxKK.OTX_AUTH_PROVIDER_SAML;

        public override string GetReturnUrl(IContext context, IItem configurationItem)
            => configurationItem?.GetAttributeValue<string>(AttrKK.ATX_SAML_SP_RETURN_URL, CultureInfo.InvariantCulture);

        public override bool IsValid(IContext context, IItem configurationItem)
            => !string.IsNullOrWhiteSpace(configurationItem?.GetAttributeValue<string>(AttrKK.ATX_SAML_IDP_ENTITY_ID, CultureInfo.InvariantCulture));
    }
}
