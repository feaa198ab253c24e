using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Help;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Helpers around a context: configuring it after compilation, the filters that select views
    /// and settings for it, its identification for clients, its authentication mode and a cache for
    /// entities looked up in it.
    /// </summary>
    public static class ContextUtility
    {
        /// <summary>
        /// The authentication modes by the type name of the authentication service.
        /// </summary>
        private static readonly Dictionary<string, string> AuthenticationModes = new Dictionary<string, string>
        {
            { "SamlAuthentication", "SAML" },
            { "OAuthAuthentication", "OAuth" },
            { "EvvitorAuthentication", "Evvitor" },
            { "StandardAuthentication", "Standard" }
        };

        /// <summary>
        /// Applies the configuration customizations to a compiled context: every registered
        /// customization (in the order of their dependencies) runs on each configuration entity of
        /// its type in the context's storage.
        /// </summary>
        public static void Configure(this IContext context)
        {
            if (context?.Storage == null)
            {
                return;
            }

            foreach (var customization in ServiceLocator.Current.GetConfigCustomizations())
            {
                var entities = context.Storage.FindEntities<IItem>(null, new[] { customization.ConfigurationEntityType }, null, null, null, null, PermissionType.None);
                foreach (var entity in customization.GetOrdered(context, entities).ToList())
                {
                    customization.Configure(context, entity);
                }
            }
        }

        /// <summary>
        /// The name of the context's kind: SysAdminContext, StorageCollectionContext or StorageContext.
        /// </summary>
        public static string GetContextTypeName(this IContext context)
        {
            switch (context)
            {
                case ISysAdminContext _:
                    return nameof(ISysAdminContext).Substring(1);
                case IStorageCollectionContext _:
                    return nameof(IStorageCollectionContext).Substring(1);
                case IStorageContext _:
                    return nameof(IStorageContext).Substring(1);
                default:
                    return context?.GetType().Name;
            }
        }

        public static string GetContextDescription(this IContext context)
        {
            var culture = ExternalServices.GetDataCulture();
            return (context as IStorageContext)?.StorageMetaData?.GetDescription(culture)
                   ?? (context as IStorageCollectionContext)?.StorageCollectionMetaData?.GetDescription(culture);
        }

        public static string GetContextId(this IContext context)
        {
            return context?.Id;
        }

        /// <summary>
        /// The tenant of the context, the key under which services outside know it (the client
        /// product instance id).
        /// </summary>
        public static string GetContextTenant(this IContext context)
        {
            return context?.Key;
        }

        public static string GetContextTitle(this IContext context)
        {
            var culture = ExternalServices.GetDataCulture();
            return (context as IStorageContext)?.StorageMetaData?.GetDisplayName(culture)
                   ?? (context as IStorageCollectionContext)?.StorageCollectionMetaData?.GetDisplayName(culture)
                   ?? context?.Name;
        }

        /// <summary>
        /// The authentication mode ("Evvitor", "SAML", "OAuth" or "Standard") of the provider the
        /// user signs in with; without a provider enabled in the context it is "Standard".
        /// </summary>
        public static string GetEvvitorAuthenticationMode(this IContext context, AuthProviderData authProvider)
        {
            var authenticationService = authProvider?.AuthenticationService;
            if (context == null || authenticationService == null || !authenticationService.IsEnabled(context, authProvider.ConfigItem))
            {
                return AuthenticationModes["StandardAuthentication"];
            }

            return AuthenticationModes.TryGetValue(authenticationService.GetType().Name, out var mode) ? mode : null;
        }

        /// <summary>
        /// The claims mapping of a SAML provider: the mapping the storage keeps under the key of the
        /// provider's configuration item; null when there is none.
        /// </summary>
        public static SamlClaimsIdentityMapping GetSamlClaimsIdentityMapping(this IContext context, AuthProviderData authProvider)
            => authProvider?.ConfigItem == null ? null : context?.Storage?.GetObject<SamlClaimsIdentityMapping>(authProvider.ConfigItem.OriginKey);

        /// <summary>
        /// The given filters together with the features activated in the context.
        /// </summary>
        public static HashSet<string> GetFilters(this IContext context, IEnumerable<string> filters = null)
        {
            var result = new HashSet<string>(filters ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase);
            if (context?.ActivatedFeatures != null)
            {
                result.UnionWith(context.ActivatedFeatures);
            }

            return result;
        }

        /// <summary>
        /// The version of the configuration template applied to the context's storage.
        /// </summary>
        public static string GetVersion(this IContext context)
        {
            return context?.Storage != null && context.Storage.TryGetEvvitorConfigurationTemplate(out var template)
                ? template.AppliedVersion
                : null;
        }

        /// <summary>
        /// Gets an entity from the context's cache, or looks it up and caches it when it was found.
        /// </summary>
        /// <returns>True if there is an entity.</returns>
        public static bool TryGetCachedEntity<T>(this IContext context, string key, Func<T> getEntity, out T entity)
            where T : class
        {
            var cache = context?.Cache;
            if (cache != null && cache.TryGetValue(key, out var cached) && cached is T cachedEntity)
            {
                entity = cachedEntity;
                return true;
            }

            entity = getEntity();
            if (entity == null)
            {
                return false;
            }

            var found = entity;
            cache?.GetOrAdd(key, _ => found);
            return true;
        }

        /// <summary>
        /// The help entries of the context's help index in the user's language that the selection's
        /// user may see (roles and filters of the entries), category by category; categories and
        /// entries whose licence is missing are left out.
        /// </summary>
        public static IEnumerable<HelpEntry> GetHelp(this IContext context, FacetViewSelection selection)
        {
            var index = context?.GetHelpIndex(CultureInfo.CurrentUICulture);
            if (index == null || !index.CheckLicense())
            {
                return Enumerable.Empty<HelpEntry>();
            }

            return index.OrderedHelpCategories.Where(c => c.CheckLicense())
                        .SelectMany(c => c.OrderedEntries.Where(e => e.CheckLicense()))
                        .GetValid(selection?.Token);
        }
    }
}
