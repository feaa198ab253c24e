/*
 * Configures the OWIN authentication pipeline as three branches, one each for OAuth (LinkedIn and
 * Microsoft account), SAML through Kentor AuthServices, and OpenID Connect. Each branch's
 * predicate resolves the auth provider for the request and asks the current context for its
 * authentication mode, or matches the branch's callback path. OAuth client credentials go into the
 * middleware as fixed marker strings, and per request they are swapped for the provider's real
 * values in redirect URLs and, through the backchannel handler, in token request bodies. SAML
 * identity providers are built on demand from the provider's config item, with metadata loaded
 * through the context cache. The service provider options resolve their entity id, return URL and
 * certificates per request from the signed-in user, session or cookies.
 */
namespace Evvitor.Web
{
    using Kentor.AuthServices;
    using Kentor.AuthServices.Configuration;
    using Kentor.AuthServices.Owin;
    using Kentor.AuthServices.Saml2P;
    using Kentor.AuthServices.WebSso;
    using Microsoft.IdentityModel.Protocols;
    using Microsoft.IdentityModel.Protocols.OpenIdConnect;
    using Microsoft.Owin;
    using Microsoft.Owin.Extensions;
    using Microsoft.Owin.Security;
    using Microsoft.Owin.Security.Cookies;
    using Microsoft.Owin.Security.MicrosoftAccount;
    using Microsoft.Owin.Security.Notifications;
    using Microsoft.Owin.Security.OpenIdConnect;
    using Owin;
    using Owin.Security.Providers.LinkedIn;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings;
    using Evvitor.Base.Framework.FrameworkServices.Logging;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Security;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Services.Authentication;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Utilities;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Base.WebUtilities.Security;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.IdentityModel.Metadata;
    using System.IdentityModel.Selectors;
    using System.Linq;
    using System.Net.Http;
    using System.Reflection;
    using System.Security.Claims;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.SessionState;

    public static class AuthConfig
    {
        /// <summary>
        /// Marker strings given to the OAuth middleware at startup. The redirect callbacks and the
        /// backchannel handler replace each occurrence with the client id and secret of the
        /// provider resolved for the current request.
        /// </summary>
        private const string CLIENT_ID_PLACEHOLDER = "__CLIENT_ID__";
        private const string CLIENT_SECRET_PLACEHOLDER = "__CLIENT_SECRET__";
        /// <summary>
        /// Relay-state keys written in AuthenticationRequestCreated and read back in
        /// AcsCommandResultCreated, so that after the SAML response the user returns to the page
        /// where sign-in began.
        /// </summary>
        private const string EvvitorRedirectPath = "_EVVITOR_REDIRECT_PATH";
        private const string EvvitorRedirectUrlQuery = "_EVVITOR_REDIRECT_URL_QUERY";

        /// <summary>
        /// Assigned when the SAML branch of RegisterAuth is built, and null before that.
        /// SelectIdentityProvider adds each identity provider it builds to this instance.
        /// </summary>
        private static KentorAuthServicesAuthenticationOptions _authOptions;

        /// <summary>
        /// Read from app settings on every access. Only the value "true", in any letter case,
        /// enables fallback; a missing or different value gives false.
        /// </summary>
        public static bool AllowStandardAuthenticationFallback => string.Equals(ConfigurationManager.AppSettings.Get("AllowStandardAuthenticationFallback"), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a StandardAuthentication only when fallback is enabled and the current context
        /// has no configured auth providers; otherwise it returns null.
        /// </summary>
        public static IAuthenticationService GetFallbackAuthenticationService()
        {
            if (!AuthConfig.AllowStandardAuthenticationFallback)
                return null;
            if (((IEnumerable<AuthProviderData>)AuthenticationHelper.GetConfiguredAuthProviders(WebApplication.ContextService.Current, true, false)).ToList<AuthProviderData>().Count == 0)
                return new StandardAuthentication();
            return null;
        }

        /// <summary>
        /// Overload that uses the web application's storage context as the context.
        /// </summary>
        public static IdentityProvider GetIdentityProvider(AuthProviderData authProvider, out SamlClaimsIdentityMapping claimsMapping) => AuthConfig.GetIdentityProvider((IContext)WebApplication.Current.StorageContext, authProvider, out claimsMapping);

        /// <summary>
        /// A null provider passes a null entity to GetHighestRole; isDeactivated is whatever that
        /// call reports.
        /// </summary>
        public static Role GetSamlFallbackAppRole(AuthProviderData authProvider, out bool isDeactivated) => StorageUtility.GetHighestRole((IEntity)authProvider?.ConfigItem, out isDeactivated);

        /// <summary>
        /// Returns true with exactly one of the outputs set: raw metadata bytes, or a locator
        /// string to redirect to. Returns false when the context, config item, metadata attribute
        /// or locator is missing, or when SAML is deactivated. The factory's result, false
        /// included, goes through the cache's GetOrAdd under the config item's metadata cache key.
        /// </summary>
        public static bool LoadMetadata(
          IContext context,
          AuthProviderData authProvider,
          out byte[] metadataBytes,
          out string redirectLocator)
        {
            // The outputs are cleared first, so every early false return leaves both of them null.
            metadataBytes = null;
            redirectLocator = null;
            if (context == null)
                return false;
            IItem configItem = authProvider?.ConfigItem;
            if (configItem == null)
                return false;
            // For an ItemProxy the cache of the storage that owns the item is used, so the entry
            // sits with that storage. Otherwise the passed context is used.
            IContext cacheContext = (configItem as ItemProxy)?.Storage.Context ?? context;
            // The factory yields one of three shapes: false, a byte array or a locator string. The
            // checks after the call tell them apart.
            object metadata = cacheContext.Cache.GetOrAdd(configItem.GetMetadataCacheKey(), (Func<string, object>)(_ =>
            {
                ApplicationLayerStorage storage = cacheContext?.Storage;
                IReadOnlyDictionary<string, FileProtocolSetting> settings = cacheContext?.FileProtocols?.Settings;
                if (storage == null || settings == null)
                    return (object)false;
                LinksValue attributeValue = StorageUtility.GetAttributeValue<LinksValue>((IEntity)configItem, "ATX_SAML_IDP_METADATA", (CultureInfo)null);
                if (attributeValue == null)
                    return (object)false;
                // A deactivated provider yields false even when metadata is configured.
                if (SamlState.IsSamlDeactivated(authProvider))
                    return (object)false;
                // Link is a value type, so an empty Links list gives the default Link. Its Locator
                // then fails the whitespace check and the factory yields false.
                Link link = attributeValue.Links.FirstOrDefault<Link>();
                if (string.IsNullOrWhiteSpace(link.Locator))
                    return (object)false;
                // When the first link names a file protocol, each link is resolved through its
                // protocol setting to a file, and the bytes of the first file found are used. If
                // no file is found the result is an empty array, which still counts as bytes.
                // Without a protocol key, the first link's locator string is returned for
                // redirecting.
                return !string.IsNullOrWhiteSpace(link.FileProtocolKey) ? (object)(attributeValue.Links.Select<Link, IFileProtocolFile>((Func<Link, IFileProtocolFile>)(i => { ProviderSetting<IFileProtocol> providerSetting = settings[i.FileProtocolKey]; if (providerSetting == null)
                    return (IFileProtocolFile)null; IFileProtocol fileProtocol = providerSetting.GetInstance((IContext)null); if (fileProtocol == null)
                    return (IFileProtocolFile)null; return fileProtocol.GetFile(i.Locator); })).CheckNull<IFileProtocolFile>().Select<IFileProtocolFile, byte[]>((Func<IFileProtocolFile, byte[]>)(i => i.Owner.GetAsBytes(i.Key))).FirstOrDefault<byte[]>() ?? new byte[0]) : (object)link.Locator;
            }));
            // A byte array means metadata can be embedded; a string means a redirect locator. Any
            // other value, such as the cached false, returns false.
            byte[] bytes;
            if ((bytes = metadata as byte[]) != null)
            {
                metadataBytes = bytes;
                return true;
            }
            if (!(metadata is string locator))
                return false;
            redirectLocator = locator;
            return true;
        }

        /// <summary>
        /// Reads the first link of the request-signing certificate attribute. A certificate is
        /// produced only when that link has a file protocol key and the context has file protocol
        /// settings. The file's bytes, which can be null when the protocol or file cannot be
        /// resolved, go to CertManager for verification, and its out certificate is returned.
        /// </summary>
        public static X509Certificate2 LoadRequestSigningCertificate(IContext context, IItem item)
        {
            LinksValue attributeValue = item == null ? (LinksValue)null : item.GetAttributeValue<LinksValue>("ATX_SAML_AUTH_REQ_SIGN_CERT", (CultureInfo)null);
            Link? certificateLink;
            if (attributeValue == null)
            {
                // Without the attribute there is no link, and the method returns null below.
                certificateLink = new Link?();
            }
            else
            {
                Link link = attributeValue.Links.FirstOrDefault<Link>();
                certificateLink = new Link?(link);
            }
            IReadOnlyDictionary<string, FileProtocolSetting> dictionary = context?.FileProtocols?.Settings;
            // Only a null protocol key is rejected here; an empty key still goes on to the
            // dictionary lookup.
            if (certificateLink.HasValue && certificateLink.GetValueOrDefault().FileProtocolKey != null && dictionary != null)
            {
                IFileProtocolFile fileProtocolFile = dictionary[certificateLink.GetValueOrDefault().FileProtocolKey]?.GetInstance((IContext)null)?.GetFile(certificateLink.GetValueOrDefault().Locator);
                byte[] bytes = fileProtocolFile?.Owner.GetAsBytes(fileProtocolFile.Key);
                // The returned certificate is whatever VerifyRequestSigningCertificate puts in its
                // out parameter.
                new CertManager().VerifyRequestSigningCertificate(bytes, out X509Certificate2 certificate, true);
                return certificate;
            }
            return null;
        }

        /// <summary>
        /// Builds three MapWhen branches whose predicates run on every request. A request whose
        /// predicate matches continues in that branch's pipeline, so the branch order decides which
        /// one wins when more than one would match.
        /// </summary>
        public static void RegisterAuth(IAppBuilder app)
        {
            // Enables SHA-256 XML signatures globally before any SAML options are created.
            Kentor.AuthServices.Configuration.Options.GlobalEnableSha256XmlSignatures();
            app.MapWhen((Func<IOwinContext, bool>)(c =>
            {
                // Mode lookup for this request. When no context service or current context exists
                // the mode is null, and only the callback path checks can select the branch.
                AuthProviderData authProvider = AuthenticationHelper.GetAuthProvider(c, (IContext)WebApplication.Current.StorageContext);
                IContextService service = ServiceLocator.Current.GetService<IContextService>((Func<IContextService, bool>)null);
                string authenticationMode;
                if (service == null)
                {
                    authenticationMode = null;
                }
                else
                {
                    IContext current = service.Current;
                    authenticationMode = current == null ? null : current.GetEvvitorAuthenticationMode(authProvider);
                }
                // The LinkedIn and Microsoft callback paths are matched directly, so their
                // responses reach this branch even when the mode is not OAuth.
                return authenticationMode == "OAuth" || c.Request.Uri.LocalPath.EndsWith("/signin-linkedin", StringComparison.OrdinalIgnoreCase) || c.Request.Uri.LocalPath.EndsWith("/signin-microsoft", StringComparison.OrdinalIgnoreCase);
            }), (Action<IAppBuilder>)(a =>
            {
                // External cookie sign-in with a five-minute lifetime keeps the identity from the
                // external provider until the application completes sign-in.
                a.SetDefaultSignInAsAuthenticationType("ExternalCookie");
                a.UseCookieAuthentication(new CookieAuthenticationOptions()
                {
                    AuthenticationType = "ExternalCookie",
                    AuthenticationMode = AuthenticationMode.Active,
                    CookieName = ".AspNet.Evvitor.OAuth.ExternalCookies",
                    ExpireTimeSpan = TimeSpan.FromMinutes(5.0)
                });
                // The client id and secret set here are the marker strings; the real values are
                // put in per request by OnApplyRedirect and by the backchannel handler.
                LinkedInAuthenticationOptions options = new LinkedInAuthenticationOptions()
                {
                    AuthenticationMode = AuthenticationMode.Active,
                    ClientId = CLIENT_ID_PLACEHOLDER,
                    ClientSecret = CLIENT_SECRET_PLACEHOLDER,
                    Provider = new LinkedInAuthenticationProvider()
                    {
                        OnApplyRedirect = (Action<LinkedInApplyRedirectContext>)(context =>
                        {
                            AuthProviderData authProvider = AuthenticationHelper.GetAuthProvider(context.OwinContext, (IContext)WebApplication.Current.StorageContext);
                            // Rewrites the authorization redirect so it carries the id and secret
                            // of the provider resolved for this request's OWIN context.
                            context.Response.Redirect(context.RedirectUri.Replace(CLIENT_ID_PLACEHOLDER, authProvider.GetOAuthClientId()).Replace(CLIENT_SECRET_PLACEHOLDER, authProvider.GetOAuthClientSecret()));
                        }),
                        OnAuthenticated = (Func<LinkedInAuthenticatedContext, Task>)((LinkedInAuthenticatedContext context) => Task.CompletedTask)
                    },
                    BackchannelHttpHandler = new BackchannelHttpMessageHandler()
                };
                a.UseLinkedInAuthentication(options);
                // Microsoft account follows the same pattern as LinkedIn: marker credentials,
                // replaced in the redirect and in the backchannel handler.
                MicrosoftAccountAuthenticationOptions microsoftAccountOptions = new MicrosoftAccountAuthenticationOptions()
                {
                    AuthenticationMode = AuthenticationMode.Active,
                    ClientId = CLIENT_ID_PLACEHOLDER,
                    ClientSecret = CLIENT_SECRET_PLACEHOLDER,
                    Provider = new MicrosoftAccountAuthenticationProvider()
                    {
                        OnApplyRedirect = (Action<MicrosoftAccountApplyRedirectContext>)(context =>
                {
                    AuthProviderData authProvider = AuthenticationHelper.GetAuthProvider(context.OwinContext, (IContext)WebApplication.Current.StorageContext);
                    context.Response.Redirect(context.RedirectUri.Replace(CLIENT_ID_PLACEHOLDER, authProvider.GetOAuthClientId()).Replace(CLIENT_SECRET_PLACEHOLDER, authProvider.GetOAuthClientSecret()));
                }),
                        OnAuthenticated = (Func<MicrosoftAccountAuthenticatedContext, Task>)(context => Task.CompletedTask)
                    },
                    BackchannelHttpHandler = new BackchannelHttpMessageHandler()
                };
                a.UseMicrosoftAccountAuthentication(microsoftAccountOptions);
            }));
            app.MapWhen((Func<IOwinContext, bool>)(c =>
            {
                AuthProviderData authProvider = AuthenticationHelper.GetAuthProvider(c, (IContext)WebApplication.Current.StorageContext);
                IContextService service = ServiceLocator.Current.GetService<IContextService>((Func<IContextService, bool>)null);
                string authenticationMode;
                if (service == null)
                {
                    authenticationMode = null;
                }
                else
                {
                    IContext current = service.Current;
                    authenticationMode = current == null ? null : current.GetEvvitorAuthenticationMode(authProvider);
                }
                // The SAML branch runs when the mode is SAML or the request posts to the assertion
                // consumer service path.
                return authenticationMode == "SAML" || c.Request.Uri.LocalPath.EndsWith("/AuthServices/Acs", StringComparison.OrdinalIgnoreCase);
            }), (Action<IAppBuilder>)(a =>
            {
                // SAML sign-ins are stored through a default cookie authentication set as the
                // sign-in type.
                a.SetDefaultSignInAsAuthenticationType("Cookies");
                a.UseCookieAuthentication(new CookieAuthenticationOptions());
                // Built once at startup with no entity id, return URL or certificate. The
                // per-request values come from the getter delegates that
                // CreateServiceProviderOptions installs, and identity providers come from
                // SelectIdentityProvider.
                AuthConfig._authOptions = new KentorAuthServicesAuthenticationOptions(false)
                {
                    SPOptions = AuthConfig.CreateServiceProviderOptions((string)null, (string)null, (X509Certificate2)null),
                    Notifications = new KentorAuthServicesNotifications()
                    {
                        SelectIdentityProvider = new Func<EntityId, IDictionary<string, string>, IdentityProvider>(AuthConfig.SelectIdentityProvider),
                        AuthenticationRequestCreated = (Action<Saml2AuthenticationRequest, IdentityProvider, IDictionary<string, string>>)((authRequest, idp, dictionary) =>
                        {
                            // Only the scheme, host and port of the assertion consumer URL are
                            // taken from the provider's return URL; the path stays. For example,
                            // an ACS URL on port 443 with a return URL on http port 8080 becomes
                            // an http URL on port 8080 with the same ACS path.
                            Uri returnUrlDynamically = SPOptions_GetReturnUrlDynamically();
                            if (returnUrlDynamically != (Uri)null)
                            {
                                UriBuilder uriBuilder = new UriBuilder(authRequest.AssertionConsumerServiceUrl)
                                {
                                    Scheme = returnUrlDynamically.Scheme,
                                    Host = returnUrlDynamically.Host,
                                    Port = returnUrlDynamically.Port
                                };
                                authRequest.AssertionConsumerServiceUrl = uriBuilder.Uri;
                            }
                            // The current path, query and full URL go into relay data so they come
                            // back with the SAML response.
                            dictionary[EvvitorRedirectPath] = HttpContext.Current.Request.Path;
                            dictionary[EvvitorRedirectUrlQuery] = HttpContext.Current.Request.Url.Query;
                            dictionary["RedirectUri"] = HttpContext.Current.Request.Url.AbsoluteUri;
                        }),
                        SignInCommandResultCreated = (Action<CommandResult, IDictionary<string, string>>)((cmdResult, dictionary) => { }),
                        AcsCommandResultCreated = (Action<CommandResult, Saml2Response>)((cmdResult, _) =>
                {
                    // When relay data holds the stored path, the redirect after ACS becomes that
                    // path plus its query, resolved against the default location. For example,
                    // with path /app/page and query ?x=1 the user lands on /app/page?x=1 on the
                    // same host.
                    if ((cmdResult.RelayData?.ContainsKey(EvvitorRedirectPath)).GetValueOrDefault())
                        cmdResult.Location = new Uri(cmdResult.Location, cmdResult.RelayData[EvvitorRedirectPath] + cmdResult.RelayData[EvvitorRedirectUrlQuery]);
                })
                    }
                };
                a.UseKentorAuthServicesAuthentication(AuthConfig._authOptions);
            }));
            app.MapWhen((Func<IOwinContext, bool>)(c =>
            {
                AuthProviderData authProvider = AuthenticationHelper.GetAuthProvider(c, (IContext)WebApplication.Current.StorageContext);
                IContextService service = ServiceLocator.Current.GetService<IContextService>((Func<IContextService, bool>)null);
                string authenticationMode;
                if (service == null)
                {
                    authenticationMode = null;
                }
                else
                {
                    IContext current = service.Current;
                    authenticationMode = current == null ? null : current.GetEvvitorAuthenticationMode(authProvider);
                }
                // The OpenID Connect branch runs when the mode is Evvitor or on its own callback
                // path.
                return authenticationMode == "Evvitor" || c.Request.Uri.LocalPath.EndsWith("/signin-evvitor", StringComparison.OrdinalIgnoreCase);
            }), (Action<IAppBuilder>)(a =>
            {
                a.SetDefaultSignInAsAuthenticationType("ExternalCookie");
                a.UseCookieAuthentication(new CookieAuthenticationOptions()
                {
                    AuthenticationType = "ExternalCookie",
                    AuthenticationMode = AuthenticationMode.Active,
                    CookieName = ".AspNet.Evvitor.Oidc.ExternalCookies",
                    ExpireTimeSpan = TimeSpan.FromMinutes(5.0)
                });
                // The static authority and client id are overridden per request in
                // RedirectToIdentityProvider. The response type asks for both an id token and an
                // access token.
                a.UseOpenIdConnectAuthentication(new OpenIdConnectAuthenticationOptions()
                {
                    AuthenticationType = "Evvitor",
                    AuthenticationMode = AuthenticationMode.Active,
                    Authority = "https://vendor.example",
                    ClientId = "evvitor",
                    ResponseType = "id_token token",
                    BackchannelHttpHandler = new EvvitorBackchannelHttpMessageHandler(),
                    Notifications = new OpenIdConnectAuthenticationNotifications()
                    {
                        RedirectToIdentityProvider = (Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task>)(context =>
                        {
                            Evvitor.Base.WebUtilities.StorageContext storageContext = WebApplication.Current.StorageContext;
                            AuthProviderData authProvider = AuthenticationHelper.GetAuthProvider(context.OwinContext, (IContext)storageContext);
                            string oidcAuthority = authProvider.GetOidcAuthority();
                            string oidcClientId = authProvider.GetOidcClientId();
                            string requestBaseUri = AuthenticationHelper.GetRequestBaseUri(context.OwinContext);
                            // Any value of the operator query parameter, even an empty one, marks
                            // an operator attempt.
                            bool isOperatorAttempt = context.OwinContext.Request.Query["operator"] != null;
                            // The team value is the web app URL without its trailing slash, and
                            // gains an "operator:" prefix on an operator attempt, so a URL ending
                            // in /c/s/ becomes operator: followed by the URL ending in /c/s.
                            string team = storageContext.EvvitorWebAppUrl.TrimEnd('/');
                            if (isOperatorAttempt)
                                team = "operator:" + team;
                            // The authorize endpoint, client id and callback URL all come from the
                            // provider and the request base URI, not from the options above.
                            context.ProtocolMessage.IssuerAddress = oidcAuthority + "/connect/authorize";
                            context.ProtocolMessage.ClientId = oidcClientId;
                            context.ProtocolMessage.RedirectUri = requestBaseUri + "/signin-evvitor";
                            context.ProtocolMessage.SetParameter("team", team);
                            return Task.CompletedTask;
                        }),
                        SecurityTokenValidated = (Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task>)(notification =>
                {
                    // Removes the first existing access_token claim and adds the token from this
                    // response. It then sets a persistent authentication grant on the current
                    // HttpContext's OWIN context so the identity is signed in.
                    ClaimsIdentity identity = notification.AuthenticationTicket.Identity;
                    if (identity == null)
                        return Task.CompletedTask;
                    Claim accessTokenClaim = identity.FindFirst("access_token");
                    if (accessTokenClaim != null)
                        identity.RemoveClaim(accessTokenClaim);
                    identity.AddClaim(new Claim("access_token", notification.ProtocolMessage.AccessToken));
                    HttpContext.Current.GetOwinContext().Authentication.AuthenticationResponseGrant = new AuthenticationResponseGrant(new ClaimsPrincipal((IIdentity)identity), new AuthenticationProperties()
                    {
                        IsPersistent = true
                    });
                    return Task.CompletedTask;
                })
                    }
                });
            }));
        }

        /// <summary>
        /// Creates the service provider settings. The arguments act as static defaults, and the
        /// getters resolve entity id, return URL and certificates per request. A null entity id
        /// falls back to a fixed value. Requests are signed only when a certificate is supplied and
        /// the identity provider asks for signed requests. The company name from the assembly
        /// attribute serves as organization name, display name and support contact company.
        /// </summary>
        private static SPOptions CreateServiceProviderOptions(
          string entityId,
          string returnUrl,
          X509Certificate2 requestSigningCertificate)
        {
            string company = typeof(AuthConfig).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            LocalizedEntryCollection<LocalizedName> localizedEntryCollection = new LocalizedEntryCollection<LocalizedName>()
            {
                new LocalizedName(company, CultureInfo.InvariantCulture)
            };
            ContactPerson contactPerson = new ContactPerson(ContactType.Support)
            {
                Company = company
            };
            contactPerson.EmailAddresses.Add("support@vendor.example");
            SPOptions options = new SPOptions()
            {
                EntityId = new EntityId(entityId ?? "http://vendor.example/web"),
                EntityIdGetter = new Func<EntityId>(AuthConfig.SPOptions_GetEntityIdDynamically),
                AuthenticateRequestSigningBehavior = requestSigningCertificate != null ? SigningBehavior.IfIdpWantAuthnRequestsSigned : SigningBehavior.Never,
                ServiceCertificatesGetter = new Func<ServiceCertificateCollection>(AuthConfig.SPOptions_ServiceCertificatesGetter),
                ReturnUrl = string.IsNullOrWhiteSpace(returnUrl) ? (Uri)null : new Uri(returnUrl),
                ReturnUrlGetter = new Func<Uri>(AuthConfig.SPOptions_GetReturnUrlDynamically),
                MetadataCacheDuration = new TimeSpan(0, 0, 42),
                MetadataValidDuration = new TimeSpan?(new TimeSpan(7, 12, 0)),
                WantAssertionsSigned = true,
                Organization = new Organization(localizedEntryCollection, localizedEntryCollection, new LocalizedEntryCollection<LocalizedUri>()
        {
          new LocalizedUri(new Uri("http://vendor.example"), CultureInfo.InvariantCulture)
        })
            };
            // With AudienceMode Never, the audience restriction in incoming assertions is not
            // checked.
            options.SystemIdentityModelIdentityConfiguration.AudienceRestriction.AudienceMode = AudienceUriMode.Never;
            if (requestSigningCertificate != null)
                options.ServiceCertificates.Add(requestSigningCertificate);
            options.Contacts.Add(contactPerson);
            return options;
        }

        /// <summary>
        /// Builds an identity provider from the config item, or returns null when the context is
        /// invalid or the IdP entity id or sign-on URL is blank. The return URL is the request's
        /// scheme and authority, then the app's virtual path, collection id and storage id, plus a
        /// trailing slash. With virtual path /web, collection c and storage s it ends in /web/c/s/.
        /// The claims mapping is set only when a provider is returned.
        /// </summary>
        private static IdentityProvider GetIdentityProvider(
          IContext context,
          AuthProviderData authProvider,
          out SamlClaimsIdentityMapping claimsMapping)
        {
            claimsMapping = null;
            if (context == null || !context.IsValid)
                return null;
            // A context that is not a storage context uses the _admin and _sysadmin ids in the
            // path.
            string storageId = (context as IStorageContext)?.StorageId ?? "_admin";
            string storageCollectionId = (context as IStorageContext)?.StorageCollectionId ?? (context as IStorageCollectionContext)?.StorageCollectionId ?? "_sysadmin";
            string storagePath = "/" + storageCollectionId + "/" + storageId;
            HttpRequest request = HttpContext.Current.Request;
            string appDomainAppVirtualPath = HttpRuntime.AppDomainAppVirtualPath;
            string storageUrl = request.Url.Scheme + "://" + request.Url.Authority + appDomainAppVirtualPath + storagePath;
            IItem configItem = authProvider?.ConfigItem;
            string spEntityId = configItem?.GetAttributeValue<string>("ATX_SAML_SP_ENTITY_ID", (CultureInfo)null);
            string idpEntityId = configItem?.GetAttributeValue<string>("ATX_SAML_IDP_ENTITY_ID", (CultureInfo)null);
            string singleSignOnUrl = configItem?.GetAttributeValue<string>("ATX_SAML_IDP_SINGLESIGNONURL", (CultureInfo)null);
            // Without a configured single sign-on URL, the IdP entity id is used as the URL.
            if (singleSignOnUrl == null)
                singleSignOnUrl = idpEntityId;
            X509Certificate2 signingCertificate = AuthConfig.LoadRequestSigningCertificate(context, configItem);
            string returnUrl = storageUrl + "/";
            if (string.IsNullOrWhiteSpace(idpEntityId) || string.IsNullOrWhiteSpace(singleSignOnUrl))
                return null;
            claimsMapping = AuthConfig.GetSamlClaimsIdentityMapping(context, authProvider);
            // Uses the HTTP redirect binding, accepts unsolicited responses, and asks for signed
            // requests only when a signing certificate was loaded.
            IdentityProvider identityProvider = new IdentityProvider(new EntityId(idpEntityId), AuthConfig.CreateServiceProviderOptions(spEntityId, returnUrl, signingCertificate))
            {
                SingleSignOnServiceUrl = new Uri(singleSignOnUrl),
                Binding = Saml2BindingType.HttpRedirect,
                AllowUnsolicitedAuthnResponse = true,
                WantAuthnRequestsSigned = signingCertificate != null
            };
            using (new MonitoringScope("LoadMetadata - configured"))
            {
                byte[] metadataBytes;
                string redirectLocator;
                // Loaded bytes are embedded as a base64 data URI. Otherwise the redirect locator
                // is used, which is null when LoadMetadata returned false.
                if (AuthConfig.LoadMetadata(context, authProvider, out metadataBytes, out redirectLocator) && metadataBytes != null)
                {
                    string base64String = Convert.ToBase64String(metadataBytes);
                    identityProvider.MetadataLocation = "data:text/xml;base64," + base64String;
                }
                else
                    identityProvider.MetadataLocation = redirectLocator;
                identityProvider.WantAuthnRequestsSigned = signingCertificate != null;
            }
            return identityProvider;
        }

        private static SamlClaimsIdentityMapping GetSamlClaimsIdentityMapping(
          IContext context,
          AuthProviderData authProvider)
        {
            // Order of precedence: the provider-specific mapping, then a mapping stored in
            // storage, then the default.
            return context?.GetSamlClaimsIdentityMapping(authProvider) ?? context?.Storage?.GetObject<SamlClaimsIdentityMapping>() ?? SamlClaimsIdentityMapping.Default;
        }

        /// <summary>
        /// Resolves the provider in this order: the signed-in principal, then the session and
        /// cookies with the current context, then the session and cookies with a context derived
        /// from the stored web app URL.
        /// </summary>
        private static void GetStorageContextAndAuthProvider(
          out Evvitor.Base.WebUtilities.StorageContext context,
          out AuthProviderData authProvider)
        {
            context = WebApplication.Current?.StorageContext;
            authProvider = System.Web.HttpContext.Current?.User is IEvvitorPrincipal user ? AuthenticationHelper.GetAuthProvider(user, (IContext)context) : null;
            System.Web.HttpContext httpContext = System.Web.HttpContext.Current;
            if (authProvider == null && httpContext != null)
                authProvider = AuthenticationHelper.GetAuthProvider(httpContext.Session, (IContext)context, false) ?? AuthenticationHelper.GetAuthProvider(httpContext.Request.Cookies, (IContext)context, (HttpCookieCollection)null) ?? AuthenticationHelper.GetAuthProvider(httpContext.Session, new Func<string, IContext>(AuthConfig.BackchannelHttpMessageHandler.GetCurrentContextFromEvvitorAppUrl), false) ?? AuthenticationHelper.GetAuthProvider(httpContext.Request.Cookies, new Func<string, IContext>(AuthConfig.BackchannelHttpMessageHandler.GetCurrentContextFromEvvitorAppUrl), (HttpCookieCollection)null);
        }

        /// <summary>
        /// The provider is looked up from the session first, then from request cookies. The built
        /// identity provider is stored in the shared options under its entity id, so a later
        /// selection with the same id replaces the earlier entry.
        /// </summary>
        private static IdentityProvider SelectIdentityProvider(
          EntityId entityId,
          IDictionary<string, string> dictionary)
        {
            AuthProviderData user = System.Web.HttpContext.Current == null ? null : AuthenticationHelper.GetAuthProvider(System.Web.HttpContext.Current.Session, (IContext)WebApplication.Current?.StorageContext, false);
            if (user == null)
            {
                HttpRequest request = System.Web.HttpContext.Current?.Request;
                user = request == null ? null : AuthenticationHelper.GetAuthProvider(request.Cookies, (IContext)WebApplication.Current?.StorageContext, (HttpCookieCollection)null);
            }
            SamlClaimsIdentityMapping claimsMapping;
            IdentityProvider identityProvider = AuthConfig.GetIdentityProvider(user, out claimsMapping);
            if (identityProvider == null)
                return null;
            if (AuthConfig._authOptions != null)
                AuthConfig._authOptions.IdentityProviders[identityProvider.EntityId] = identityProvider;
            return identityProvider;
        }

        /// <summary>
        /// Per-request SP entity id from the provider's config item, or null when the attribute is
        /// absent.
        /// </summary>
        private static EntityId SPOptions_GetEntityIdDynamically()
        {
            AuthConfig.GetStorageContextAndAuthProvider(out Evvitor.Base.WebUtilities.StorageContext _, out AuthProviderData user);
            string attributeValue = user?.ConfigItem?.GetAttributeValue<string>("ATX_SAML_SP_ENTITY_ID", (CultureInfo)null);
            return attributeValue == null ? (EntityId)null : new EntityId(attributeValue);
        }

        /// <summary>
        /// Per-request return URL from the provider's authentication service. A missing or blank
        /// value gives null.
        /// </summary>
        private static Uri SPOptions_GetReturnUrlDynamically()
        {
            AuthConfig.GetStorageContextAndAuthProvider(out Evvitor.Base.WebUtilities.StorageContext context, out AuthProviderData user);
            string returnUrl = user?.AuthenticationService.GetReturnUrl((IContext)context, user?.ConfigItem);
            return string.IsNullOrWhiteSpace(returnUrl) ? (Uri)null : new Uri(returnUrl);
        }

        /// <summary>
        /// Per-request signing certificates. Null when no certificate can be loaded for the
        /// resolved provider.
        /// </summary>
        private static ServiceCertificateCollection SPOptions_ServiceCertificatesGetter()
        {
            AuthConfig.GetStorageContextAndAuthProvider(out Evvitor.Base.WebUtilities.StorageContext context, out AuthProviderData user);
            X509Certificate2 signingCertificate = AuthConfig.LoadRequestSigningCertificate((IContext)context, user?.ConfigItem);
            if (signingCertificate == null)
                return null;
            return new ServiceCertificateCollection() { signingCertificate };
        }

        /// <summary>
        /// HTTP handler for the OAuth backchannel. It rewrites outgoing request bodies so the
        /// marker strings carry the client id and secret of the provider resolved from the session
        /// or cookies.
        /// </summary>
        private sealed class BackchannelHttpMessageHandler : HttpClientHandler
        {
            internal static IContext GetCurrentContextFromEvvitorAppUrl(string evvitorAppUrl)
            {
                // Uses the last two path segments after trimming a trailing slash. A URL ending in
                // /c/s/ gives GetWebApplication("c", "s"), and a value with no slash gives one
                // segment and null.
                evvitorAppUrl = evvitorAppUrl?.TrimEnd('/');
                string[] segments = evvitorAppUrl?.Split('/');
                if (segments == null || segments.Length < 2)
                    return null;
                return WebApplication.GetWebApplication(segments[segments.Length - 2], segments[segments.Length - 1])?.StorageContext;
            }

            protected override async Task<HttpResponseMessage> SendAsync(
              HttpRequestMessage request,
              CancellationToken cancellationToken)
            {
                // The provider is resolved from the session, then from cookies, and each time the
                // context comes from the stored web app URL rather than the current application.
                AuthProviderData authProvider = HttpContext.Current?.Session == null ? null : AuthenticationHelper.GetAuthProvider(HttpContext.Current?.Session, new Func<string, IContext>(AuthConfig.BackchannelHttpMessageHandler.GetCurrentContextFromEvvitorAppUrl), false);
                if (authProvider == null)
                {
                    HttpRequest httpRequest = HttpContext.Current?.Request;
                    authProvider = httpRequest?.Cookies == null ? null : AuthenticationHelper.GetAuthProvider(httpRequest.Cookies, new Func<string, IContext>(AuthConfig.BackchannelHttpMessageHandler.GetCurrentContextFromEvvitorAppUrl), (HttpCookieCollection)null);
                }
                // Only requests that have a body are rewritten. The id and secret are URL-escaped,
                // null values become empty, and the body is re-sent as UTF-8 form-urlencoded
                // content.
                if (request.Content != null)
                {
                    string s = (await request.Content.ReadAsStringAsync().ConfigureAwait(false)).Replace(CLIENT_ID_PLACEHOLDER, Uri.EscapeDataString(authProvider.GetOAuthClientId() ?? string.Empty)).Replace(CLIENT_SECRET_PLACEHOLDER, Uri.EscapeDataString(authProvider.GetOAuthClientSecret() ?? string.Empty));
                    request.Content = new StringContent(s, Encoding.UTF8, "application/x-www-form-urlencoded");
                }
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
