using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;

namespace Evvitor.Base.Framework.Services
{
    /// <summary>
    /// The state of a SAML login provider: whether it is switched on, whether it manages the
    /// users' SAML groups, and the cache key of its identity provider metadata.
    /// </summary>
    public static class SamlState
    {
        private const string METADATA_CACHE_KEY_PREFIX = "SAML_IDP_METADATA_";

        /// <summary>
        /// The key under which the metadata of the provider item is cached in the context of its storage.
        /// </summary>
        public static string GetMetadataCacheKey(this IItem configItem)
            => METADATA_CACHE_KEY_PREFIX + configItem?.OriginKey;

        /// <summary>
        /// True for a SAML provider that is switched on.
        /// </summary>
        public static bool IsSamlActivated(AuthProviderData authProvider)
            => authProvider?.AuthenticationService is SamlAuthentication && !IsSamlDeactivated(authProvider);

        /// <summary>
        /// True when the provider has no configuration item or its item is switched off.
        /// </summary>
        public static bool IsSamlDeactivated(AuthProviderData authProvider)
        {
            var configItem = authProvider?.ConfigItem;
            if (configItem == null || authProvider.AuthenticationService == null)
                return true;

            return !authProvider.AuthenticationService.IsEnabled((configItem as ItemProxy)?.Storage.Context, configItem);
        }

        /// <summary>
        /// True when the provider's claims decide the SAML groups and permission sets of its users.
        /// </summary>
        public static bool IsSamlGroupMgmt(this AuthProviderData authProvider)
            => authProvider?.ConfigItem != null && authProvider.ConfigItem.GetAttributeValue<bool>(AttrKK.ATX_SAML_GROUP_MGMT, CultureInfo.InvariantCulture);
    }
}
