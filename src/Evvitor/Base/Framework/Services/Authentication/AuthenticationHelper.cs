/*
 * Works out which authentication provider a login flow uses for a context, and carries that choice
 * across requests. SetAuthProvider stores three values in the session: the context's web-app URL,
 * the service's configuration item type and its GetId value. The cookie overload of
 * SetAuthProvider copies those values into cookies. During OWIN authentication the GetAuthProvider
 * overloads read them back, resolve the context through a URL getter and match the values against
 * GetConfiguredAuthProviders. Provider lists are built per context id from storage on first use,
 * cached in _authProviders, patched by AddAuthProvider and RemoveAuthProvider, and dropped with
 * TryRemove. Small readers pull OAuth and OIDC settings from a provider's config item.
 */
using System;
using Microsoft.Owin;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities.Security;

namespace Evvitor.Base.Framework.Services.Authentication
{
    /// <summary>
    /// Authentication Helper to get and set cookies, session data and so
    /// </summary>
    public static class AuthenticationHelper
    {
        /// <summary>
        /// Values produced by GetOAuthProviderKey from a config item's provider-key attribute.
        /// </summary>
        public enum AuthProviderKey
        {
            LinkedIn,
            Microsoft
        }
        /// <summary>
        /// Cached providers of one context. The outer key is the service's GetId value for the item
        /// and the inner key is the config item's OriginKey. Items sharing an id sit side by side,
        /// while a repeated OriginKey under the same id replaces the earlier entry.
        /// </summary>
        private class ContextAuthProviderData
        {
            public IItem RootConfigItem { get; set; }

            public ThreadsafeDictionary<string, ThreadsafeDictionary<string, AuthProviderData>> AuthProviders { get; } = new ThreadsafeDictionary<string, ThreadsafeDictionary<string, AuthProviderData>>();

            /// <summary>
            /// With a null predicate this returns the same instance and leaves the cache alone.
            /// Otherwise it builds a new instance holding only the matching providers, under the
            /// same keys and root item. That copy is stored in _authProviders under context.Id,
            /// replacing whatever was cached for that context.
            /// </summary>
            public ContextAuthProviderData Filter(IContext context, Predicate<AuthProviderData> filterPredicate)
            {
                if (filterPredicate == null)
                    return this;

                var filteredCopy = new ContextAuthProviderData
                {
                    RootConfigItem = RootConfigItem
                };

                foreach (var v in AuthProviders)
                {
                    foreach (var inner in v.Value)
                    {
                        if (!filterPredicate(inner.Value))
                            continue;

                        filteredCopy.AuthProviders.GetOrAdd(v.Key, _ => new ThreadsafeDictionary<string, AuthProviderData>())
                                    .AddOrUpdate(inner.Key, _ => inner.Value, (_, __) => inner.Value);
                    }
                }

                _authProviders.AddOrUpdate(context.Id, _ => filteredCopy, (_, __) => filteredCopy);
                return filteredCopy;
            }
        }

        /// <summary>
        /// Cache shared by all requests, keyed by context id. GetContextAuthProviderData fills it
        /// lazily, and TryRemove clears it one id at a time.
        /// </summary>
        private static readonly ThreadsafeDictionary<string, ContextAuthProviderData> _authProviders = new ThreadsafeDictionary<string, ContextAuthProviderData>();

        #region Constants

        /// <summary>
        /// These four values serve as both session keys and cookie names, so what SetAuthProvider
        /// writes can be read back by the session, cookie and OWIN lookups. The redirect key is
        /// only ever used in the session.
        /// </summary>
        private const string KEY_CONFIG_ID = "AUTH_1B76025051224B698455ABE83EF51338";
        private const string KEY_REDIRECT_URL = "AUTH_F863104D77AC431590466EE942F8D4A1";
        private const string KEY_SERVICE_NAME = "AUTH_8E5BC2C5ABE44CFE9FF8178E77FED07E";
        private const string KEY_STORAGE_CONTEXT_URI = "AUTH_D0D957BCA72F4CC9871899E5DB4A2BC7";

        #endregion

        /// <param name="configItem">If parameter is NULL a the implicit AuthenticationService for StandardAuthentication with NO ConfigItem will be returned</param>
        public static IAuthenticationService GetAuthenticationService([CanBeNull] this IItem configItem, IContext currentContext, bool onlyEnabled, bool onlyVisible)
            => ServiceLocator.Current
                             .GetAllServices<IAuthenticationService>(authService => string.Equals(authService.ConfigurationItemType, configItem?.Type, StringComparison.Ordinal))
                             .FirstOrDefault(authService => (!onlyEnabled || authService.IsEnabled(currentContext, configItem)) && (!onlyVisible || authService.IsVisible(currentContext, configItem)));

        /// <summary>
        /// Looks up the provider named by the service-name and config-id cookies; a null context
        /// gives null. The three auth cookies are expired in deleteFromCookies only once a provider
        /// with both a config item and a service is found. Each is removed and re-added with an
        /// expiry one day in the past, so a failed lookup leaves them in place for a later attempt.
        /// </summary>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this HttpCookieCollection cookies, IContext currentContext, [CanBeNull] HttpCookieCollection deleteFromCookies = null)
        {
            string serviceName = cookies.Get(KEY_SERVICE_NAME)?.Value;
            string configId = cookies.Get(KEY_CONFIG_ID)?.Value;

            var data = currentContext != null ? GetAuthProvider(currentContext, configId, serviceName) : null;

            if (data?.ConfigItem != null)
            {
                if (data?.AuthenticationService != null && deleteFromCookies != null)
                {
                    deleteFromCookies.Remove(KEY_STORAGE_CONTEXT_URI);
                    deleteFromCookies.Add(new HttpCookie(KEY_STORAGE_CONTEXT_URI) { Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1)), Secure = true, HttpOnly = true });

                    deleteFromCookies.Remove(KEY_SERVICE_NAME);
                    deleteFromCookies.Add(new HttpCookie(KEY_SERVICE_NAME) { Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1)), Secure = true, HttpOnly = true });

                    deleteFromCookies.Remove(KEY_CONFIG_ID);
                    deleteFromCookies.Add(new HttpCookie(KEY_CONFIG_ID) { Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1)), Secure = true, HttpOnly = true });
                }
            }

            return data;
        }

        /// <summary>
        /// Attention!: This method will only work during OWIN authentication because the cookies are not set into the current "cookies" but directly to the response
        /// </summary>
        /// <param name="currentContextByEvvitorWebAppUrlGetter">We don't have any context object to get current context because normal context middleware is <b>later</b> executed in OWIN stack</param>
        /// <param name="deleteFromCookies"></param>
        /// <returns></returns>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this HttpCookieCollection cookies, Func<string, IContext> currentContextByEvvitorWebAppUrlGetter, HttpCookieCollection deleteFromCookies = null)
        {
            // This cookie holds the EvvitorWebAppUrl that SetAuthProvider put in the session. The
            // getter turns it back into a context; a null getter or a null result makes the lookup
            // return null.
            var contextUri = cookies.Get(KEY_STORAGE_CONTEXT_URI)?.Value;
            var currentContext = currentContextByEvvitorWebAppUrlGetter?.Invoke(contextUri);

            return GetAuthProvider(cookies, currentContext, deleteFromCookies);
        }

        /// <summary>
        /// Session counterpart of the cookie lookup: reads the same two keys and, with
        /// deleteFromSession, removes all three keys only after a provider has been resolved.
        /// </summary>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this HttpSessionStateBase session, IContext currentContext, bool deleteFromSession = false)
        {
            if (session == null)
                return null;

            var serviceName = session[KEY_SERVICE_NAME] as string;
            var configId = session[KEY_CONFIG_ID] as string;

            var data = currentContext != null ? GetAuthProvider(currentContext, configId, serviceName) : null;

            if (data?.ConfigItem != null && data?.AuthenticationService != null && deleteFromSession)
            {
                session.Remove(KEY_STORAGE_CONTEXT_URI);
                session.Remove(KEY_SERVICE_NAME);
                session.Remove(KEY_CONFIG_ID);
            }

            return data;
        }

        /// <summary>
        /// Attention!: This method will only work during OWIN authentication because the cookies are not set into the current "cookies" but directly to the response
        /// </summary>
        /// <param name="currentContextByEvvitorWebAppUrlGetter">We don't have any context object to get current context because normal context middleware is <b>later</b> executed in OWIN stack</param>
        /// <returns></returns>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this HttpSessionStateBase session, Func<string, IContext> currentContextByEvvitorWebAppUrlGetter, bool deleteFromSession = false)
        {
            if (session == null)
                return null;

            var contextUri = session[KEY_STORAGE_CONTEXT_URI] as string;
            var currentContext = currentContextByEvvitorWebAppUrlGetter?.Invoke(contextUri);

            return GetAuthProvider(session, currentContext, deleteFromSession);
        }

        /// <summary>
        /// Same behaviour as the HttpSessionStateBase overload, for the unwrapped HttpSessionState.
        /// </summary>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this HttpSessionState session, IContext currentContext, bool deleteFromSession = false)
        {
            if (session == null)
                return null;

            var serviceName = session[KEY_SERVICE_NAME] as string;
            var configId = session[KEY_CONFIG_ID] as string;

            var data = currentContext != null ? GetAuthProvider(currentContext, configId, serviceName) : null;

            if (data?.ConfigItem != null && data?.AuthenticationService != null && deleteFromSession)
            {
                session.Remove(KEY_STORAGE_CONTEXT_URI);
                session.Remove(KEY_SERVICE_NAME);
                session.Remove(KEY_CONFIG_ID);
            }

            return data;
        }

        /// <summary>
        /// Attention!: This method will only work during OWIN authentication because the cookies are not set into the current "cookies" but directly to the response
        /// </summary>
        /// <param name="currentContextByEvvitorWebAppUrlGetter">We don't have any context object to get current context because normal context middleware is <b>later</b> executed in OWIN stack</param>
        /// <returns></returns>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this HttpSessionState session, Func<string, IContext> currentContextByEvvitorWebAppUrlGetter, bool deleteFromSession = false)
        {
            if (session == null)
                return null;

            var contextUri = session[KEY_STORAGE_CONTEXT_URI] as string;
            var currentContext = currentContextByEvvitorWebAppUrlGetter?.Invoke(contextUri);

            return GetAuthProvider(session, currentContext, deleteFromSession);
        }

        /// <summary>
        /// Resolves the provider recorded on a principal. A null principal passes nulls, which
        /// match only a provider whose type and id are both null.
        /// </summary>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this IEvvitorPrincipal principal, IContext currentContext)
            => GetAuthProvider(currentContext, principal?.AuthProviderConfigId, principal?.AuthProviderServiceName);

        /// <summary>
        /// Searches enabled providers, visible or not, including any inherited under the root
        /// item's inheritance setting. serviceName is compared with the service's
        /// ConfigurationItemType and configId with its GetId result, exactly as SetAuthProvider
        /// stored them. The first match wins, and a null context gives null because its provider
        /// list is empty.
        /// </summary>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this IContext currentContext, string configId, string serviceName)
            => currentContext.GetConfiguredAuthProviders(true, false)
                             .FirstOrDefault(apd => apd.AuthenticationService.ConfigurationItemType == serviceName && apd.AuthenticationService.GetId(currentContext, apd.ConfigItem) == configId);

        /// <summary>
        /// Reads the two cookies from the OWIN request rather than from System.Web, and never
        /// expires them.
        /// </summary>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this IOwinContext c, IContext currentContext)
        {
            var cookies = c.Request?.Cookies;
            if (cookies == null)
                return null;

            string serviceName = cookies[KEY_SERVICE_NAME];
            string configId = cookies[KEY_CONFIG_ID];

            if (currentContext == null)
                return null;

            return GetAuthProvider(currentContext, configId, serviceName);
        }

        /// <summary>
        /// Attention!: This method will only work during OWIN authentication because the cookies are not set into the current "cookies" but directly to the response
        /// </summary>
        /// <param name="currentContextByEvvitorWebAppUrlGetter">We don't have any context object to get current context because normal context middleware is <b>later</b> executed in OWIN stack</param>
        /// <returns></returns>
        [CanBeNull]
        public static AuthProviderData GetAuthProvider(this IOwinContext c, Func<string, IContext> currentContextByEvvitorWebAppUrlGetter)
        {
            var cookies = c.Request?.Cookies;
            if (cookies == null)
                return null;

            var contextUri = cookies[KEY_STORAGE_CONTEXT_URI];
            var currentContext = currentContextByEvvitorWebAppUrlGetter?.Invoke(contextUri);

            return GetAuthProvider(c, currentContext);
        }

        /// <returns>NULL if no value is stored within session</returns>
        [CanBeNull]
        public static string GetAuthRedirectValue(this HttpSessionStateBase session, bool deleteFromSession = false)
        {
            if (session == null)
                return null;

            var redirectValue = session[KEY_REDIRECT_URL] as string;

            // With deleteFromSession the value is read once: it is returned and removed in the
            // same call.
            if (deleteFromSession)
                session.Remove(KEY_REDIRECT_URL);

            return redirectValue;
        }

        /// <summary>
        /// The result is lazy: the enabled, visible, administrative and IsValid checks run only
        /// when the sequence is enumerated. The root config item's inheritance attribute picks the
        /// source: base uses the base context's providers, mixed unions local and base entries
        /// (dropping duplicates with the same service type and OriginKey), local uses only these.
        /// Any other value gives none. Recursive calls pass onlyEnabled and onlyVisible but not
        /// onlyAdministrative, and end at a null BaseContext, which yields an empty sequence.
        /// </summary>
        public static IEnumerable<AuthProviderData> GetConfiguredAuthProviders(this IContext currentContext, bool onlyEnabled, bool onlyVisible)
        {
            var onlyAdministrative = false;

            if (currentContext == null)
                return Enumerable.Empty<AuthProviderData>();

            // For example, an EvvitorForFreeFeature context whose storage ValidUntil is yesterday
            // keeps only providers whose service reports IsAdministrative. A context that is not
            // an IStorageContext compares as false and keeps all providers.
            if (currentContext.ActivatedFeatures.Contains("EvvitorForFreeFeature")                          // This context is Evvitor FOR FREE
                && (currentContext as IStorageContext)?.StorageMetaData.ValidUntil < DateTime.Now)          // And is not valid anymore
            {
                onlyAdministrative = true;                                                                  // Then only show administrative auth services
            }

            // No need to cache this, since the context itself is cached
            var data = GetContextAuthProviderData(currentContext);
            if (data == null)
                return Enumerable.Empty<AuthProviderData>();

            var local = data.AuthProviders.Values
                            .SelectMany(v => v.Values)
                            .Where(apd => (!onlyEnabled || apd.AuthenticationService.IsEnabled(currentContext, apd.ConfigItem))
                                          && (!onlyVisible || apd.AuthenticationService.IsVisible(currentContext, apd.ConfigItem))
                                          && (!onlyAdministrative || apd.AuthenticationService.IsAdministrative(currentContext, apd.ConfigItem))
                                          && apd.AuthenticationService.IsValid(currentContext, apd.ConfigItem));

            return StorageUtility.GetAttributeValue<string>(data.RootConfigItem, AttrKK.ATX_AUTH_INHERITANCE) switch
            {
                ValKK.AVTX_AUTH_USE_BASE   => GetConfiguredAuthProviders(currentContext.BaseContext, onlyEnabled, onlyVisible),
                ValKK.AVTX_AUTH_USE_MIXED  => local.Union(GetConfiguredAuthProviders(currentContext.BaseContext, onlyEnabled, onlyVisible)),
                ValKK.AVTX_AUTH_USE_LOCAL  => local,
                _                          => Enumerable.Empty<AuthProviderData>()
            };
        }

        /// <summary>
        /// Each OAuth and OIDC getter below returns null for a null provider or config item;
        /// otherwise it reads one string attribute using the invariant culture.
        /// </summary>
        [CanBeNull]
        public static string GetOAuthClientId(this AuthProviderData authProvider)
        {
            if (authProvider == null)
                return null;

            var configItem = authProvider.ConfigItem;
            if (configItem == null)
                return null;

            return StorageUtility.GetAttributeValue<string>(configItem, AttrKK.ATX_OAUTH_CLIENT_ID, CultureInfo.InvariantCulture);
        }

        [CanBeNull]
        public static string GetOAuthClientSecret(this AuthProviderData authProvider)
        {
            if (authProvider == null)
                return null;

            var configItem = authProvider.ConfigItem;
            if (configItem == null)
                return null;

            return StorageUtility.GetAttributeValue<string>(configItem, AttrKK.ATX_OAUTH_CLIENT_SECRET, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps the provider-key attribute onto the enum. A missing provider, a missing config item
        /// or an unrecognised value gives null.
        /// </summary>
        public static AuthProviderKey? GetOAuthProviderKey(this AuthProviderData authProvider)
        {
            var attrValue = authProvider?.ConfigItem is { } configItem
                ? StorageUtility.GetAttributeValue<string>(configItem, AttrKK.ATX_OAUTH_PROVIDER_KEY, CultureInfo.InvariantCulture)
                : null;

            return attrValue switch
            {
                ValKK.AVTX_OAUTH_PROVIDER_KEY_LINKED_IN => AuthProviderKey.LinkedIn,
                ValKK.AVTX_OAUTH_PROVIDER_KEY_MICROSOFT => AuthProviderKey.Microsoft,
                _ => null
            };
        }

        /// <summary>
        /// Returns one application setting shared by all providers; the config item only decides
        /// whether it is returned at all.
        /// </summary>
        [CanBeNull]
        public static string GetOidcAuthority(this AuthProviderData authProvider)
            => authProvider?.ConfigItem != null
               ? ConfigurationManager.AppSettings.Get("EvvitorAuthServiceUrl")
               : null;

        [CanBeNull]
        public static string GetOidcClientId(this AuthProviderData authProvider)
        {
            if (authProvider == null)
                return null;

            var configItem = authProvider.ConfigItem;
            if (configItem == null)
                return null;

            return StorageUtility.GetAttributeValue<string>(configItem, AttrKK.ATX_OIDC_CLIENT_ID, CultureInfo.InvariantCulture);
        }

        [CanBeNull]
        public static string GetOidcClientSecret(this AuthProviderData authProvider)
        {
            if (authProvider == null)
                return null;

            var configItem = authProvider.ConfigItem;
            if (configItem == null)
                return null;

            return StorageUtility.GetAttributeValue<string>(configItem, AttrKK.ATX_OIDC_CLIENT_SECRET, CultureInfo.InvariantCulture);
        }

        [NotNull]
        public static string GetRequestBaseUri(this IOwinContext context)
        {
            // The url we receive has the following parts:
            //  server:port/{storage}/{context}/owin_authentication/{configId}/{serviceName}
            //  server:port/{storage}/{context}/owin_authentication/{type}
            var uri = new Uri(context.Request.Cookies[KEY_STORAGE_CONTEXT_URI].TrimEnd('/'));

            // Not all customers use a install path so we must dynamically check
            var uriStorageContextPath = string.Join("/", uri.Segments.Take(uri.Segments.Length - 2)).Trim('/');

            // The port is always written out, including the scheme default such as 443 for https.
            var uriSchemeHost = $"{uri.Scheme}{Uri.SchemeDelimiter}{uri.Host}:{uri.Port}";

            if (!string.IsNullOrWhiteSpace(uriStorageContextPath))
            {
                uriSchemeHost += $"/{uriStorageContextPath}";
            }

            return uriSchemeHost;
        }

        /// <summary>
        /// Returns the raw context-URL cookie without its trailing slash, and has the same cookie
        /// precondition as GetRequestBaseUri.
        /// </summary>
        [NotNull]
        public static string GetRequestUri(this IOwinContext context)
            => context.Request.Cookies[KEY_STORAGE_CONTEXT_URI].TrimEnd('/');

        /// <summary>
        /// Counts enabled providers whether visible or not, including inherited ones.
        /// </summary>
        public static bool HasAtLeastOneStandardLoginEnabled(this IContext currentContext)
            => currentContext.GetConfiguredAuthProviders(true, false).Any(d => d.AuthenticationService is StandardAuthentication);

        /// <summary>
        /// Starts the round trip by storing the context URL, the service's configuration item type
        /// and its id for configItem. A null authService stores nulls for the last two.
        /// </summary>
        public static void SetAuthProvider(this HttpSessionStateBase session, IContext context, IItem configItem, IAuthenticationService authService)
        {
            if (session == null)
                return;

            session[KEY_STORAGE_CONTEXT_URI] = context.EvvitorWebAppUrl;
            session[KEY_SERVICE_NAME] = authService?.ConfigurationItemType;
            session[KEY_CONFIG_ID] = authService?.GetId(context, configItem);
        }

        /// <summary>
        /// Copies the three session values into Secure, HttpOnly cookies with no expiry set, so the
        /// OWIN-stage lookups can read them from the request. A null session writes no cookies.
        /// </summary>
        public static void SetAuthProvider(this HttpCookieCollection cookies, HttpSessionStateBase session)
        {
            if (session == null)
                return;

            var storageContextUri = session[KEY_STORAGE_CONTEXT_URI] as string;
            var serviceName = session[KEY_SERVICE_NAME] as string;
            var configId = session[KEY_CONFIG_ID] as string;

            cookies.Add(new HttpCookie(KEY_STORAGE_CONTEXT_URI, storageContextUri) { Secure = true, HttpOnly = true });
            cookies.Add(new HttpCookie(KEY_SERVICE_NAME, serviceName) { Secure = true, HttpOnly = true });
            cookies.Add(new HttpCookie(KEY_CONFIG_ID, configId) { Secure = true, HttpOnly = true });
        }

        public static void SetAuthRedirectValue(this HttpSessionStateBase session, [CanBeNull] string redirectUrl)
        {
            if (session == null)
                return;

            session[KEY_REDIRECT_URL] = redirectUrl;
        }

        /// <summary>
        /// Drops a context's cached provider data so the next GetContextAuthProviderData call
        /// rebuilds it from storage. Returns false when nothing was cached for id.
        /// </summary>
        public static bool TryRemove(string id)
            => _authProviders.TryRemove(id, out _);

        /// <summary>
        /// Returns null for a context without an id or storage. The first call per id looks for the
        /// auth root item, and caches an empty entry if none exists. Otherwise it loads every item
        /// whose type belongs to a registered authentication service and pairs it with the first
        /// service of that type (ordinal comparison). Unpaired items are skipped, and each pair is
        /// filed under GetId and OriginKey. The Filter call with a null predicate just returns the
        /// cached instance.
        /// </summary>
        private static ContextAuthProviderData GetContextAuthProviderData(IContext context)
        {
            if (string.IsNullOrWhiteSpace(context?.Id) || context.Storage == null)
                return null;

            return _authProviders.GetOrAdd(context.Id, _ =>
            {
                var data = new ContextAuthProviderData
                {
                    RootConfigItem = context.Storage.FindEntities<IItem>(null, StorageUtility.YieldThis(OtxKK.OTX_AUTH_PROVIDER_ROOT), null).FirstOrDefault()
                };

                if (data.RootConfigItem == null)
                    return data;

                var allAuthServices = ServiceLocator.Current.GetAllServices<IAuthenticationService>();

                var authProviders = from configItem in context.Storage.FindEntities<IItem>(null, allAuthServices.Select(authService => authService.ConfigurationItemType), null)
                                    let authService = allAuthServices.FirstOrDefault(authService => string.Equals(authService.ConfigurationItemType, configItem?.Type, StringComparison.Ordinal))
                                    select new AuthProviderData(configItem, authService)
                                    into apd
                                    where apd.AuthenticationService != null
                                    select apd;

                foreach (var apd in authProviders)
                {
                    var id = apd.AuthenticationService.GetId(context, apd.ConfigItem);

                    var providerCont = data.AuthProviders.GetOrAdd(id, new ThreadsafeDictionary<string, AuthProviderData>());
                    providerCont.AddOrUpdate(apd.ConfigItem.OriginKey, _ => apd, (key, old) => apd);
                }

                return data;
            }).Filter(context, null);
        }

        /// <summary>
        /// Adds or replaces one provider in the cached data, building the cache from storage first
        /// if needed. The service is found by item type with no enabled or visible filter, so
        /// disabled items are stored too and filtered later by GetConfiguredAuthProviders.
        /// </summary>
        internal static void AddAuthProvider(IContext context, IItem configItem)
        {
            if (context == null || configItem == null)
                return;

            var authService = GetAuthenticationService(configItem, context, false, false);

            if (authService == null)
                return;

            var id = authService.GetId(context, configItem);

            var data = GetContextAuthProviderData(context);
            if (data == null)
                return;

            var providerCont = data.AuthProviders.GetOrAdd(id, new ThreadsafeDictionary<string, AuthProviderData>());
            providerCont.AddOrUpdate(configItem.OriginKey, new AuthProviderData(configItem, authService), (key, old) => new AuthProviderData(configItem, authService));
        }

        /// <summary>
        /// Removes one provider by id and OriginKey. If the id has no entry yet, an empty inner
        /// dictionary is created and left in the cache.
        /// </summary>
        internal static void RemoveAuthProvider(IContext context, IItem configItem)
        {
            if (context == null || configItem == null)
                return;

            var authService = GetAuthenticationService(configItem, context, false, false);

            if (authService == null)
                return;

            var id = authService.GetId(context, configItem);

            var data = GetContextAuthProviderData(context);
            if (data == null)
                return;

            var providerCont = data.AuthProviders.GetOrAdd(id, new ThreadsafeDictionary<string, AuthProviderData>());
            providerCont.TryRemove(configItem.OriginKey);
        }
    }

    /// <summary>
    /// Pairs a config item with the service that handles it. Two instances are equal when their
    /// services have the same runtime type and their config items the same OriginKey; instances
    /// with a null service and a null item also compare equal.
    /// </summary>
    public sealed class AuthProviderData : IEquatable<AuthProviderData>, IEqualityComparer<AuthProviderData>
    {
        public AuthProviderData(IItem configItem, IAuthenticationService authenticationService)
        {
            ConfigItem = configItem;
            AuthenticationService = authenticationService;
        }

        public IAuthenticationService AuthenticationService { get; }
        public IItem ConfigItem { get; }

        public override bool Equals(object obj) => obj is AuthProviderData descriptor && Equals(descriptor);

        public bool Equals(AuthProviderData other)
        {
            if (AuthenticationService?.GetType() != other?.AuthenticationService?.GetType())
                return false;

            return ConfigItem?.OriginKey == other?.ConfigItem?.OriginKey;
        }

        /// <summary>
        /// Comparer form: returns true when x and y are the same reference or both null, otherwise
        /// defers to Equals(AuthProviderData) on x.
        /// </summary>
        public bool Equals(AuthProviderData x, AuthProviderData y)
        {
            if (ReferenceEquals(x, y))
                return true;

            return x?.Equals(y) == true;
        }

        public int GetHashCode(AuthProviderData obj) => ConfigItem?.GetHashCode() ?? AuthenticationService?.GetHashCode() ?? base.GetHashCode();

        public override int GetHashCode() => GetHashCode(this);
    }
}
