using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// The settings every login provider reads from its configuration item: the provider is
    /// identified by the item, and the item's flags switch it on (ATX_ENABLED), show it in the
    /// provider picker (ATX_IS_VISIBLE) and mark it as the administrators' access
    /// (ATX_IS_ADMIN_ACCESS, the one left when a storage is no longer valid). Without an item
    /// (the standard login fallback) no flag is set.
    /// </summary>
    public abstract class AuthenticationServiceBase : IAuthenticationService
    {
        public abstract string ConfigurationItemType { get; }

        public virtual string GetId(IContext context, IItem configurationItem)
            => configurationItem?.OriginKey;

        /// <summary>
        /// Only SAML providers configure the address the identity provider returns to.
        /// </summary>
        public virtual string GetReturnUrl(IContext context, IItem configurationItem)
            => null;

        public virtual bool IsAdministrative(IContext context, IItem configurationItem)
            => configurationItem != null && configurationItem.GetAttributeValue<bool>(AttrKK.ATX_IS_ADMIN_ACCESS, CultureInfo.InvariantCulture);

        public virtual bool IsEnabled(IContext context, IItem configurationItem)
            => configurationItem != null && configurationItem.GetAttributeValue<bool>(AttrKK.ATX_ENABLED, CultureInfo.InvariantCulture);

        /// <summary>
        /// A provider is valid when its item carries every setting its sign-in flow needs.
        /// </summary>
        public abstract bool IsValid(IContext context, IItem configurationItem);

        public virtual bool IsVisible(IContext context, IItem configurationItem)
            => configurationItem != null && configurationItem.GetAttributeValue<bool>(AttrKK.ATX_IS_VISIBLE, CultureInfo.InvariantCulture);
    }
}
