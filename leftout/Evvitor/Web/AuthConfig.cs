/*
 * Sets up the OWIN authentication pipeline for OAuth (LinkedIn, Microsoft), SAML2 through Kentor
 * AuthServices, and OpenID Connect, and supplies the per-request settings those middlewares need.
 * RegisterAuth runs once at startup. It registers three conditional branches, and each one decides
 * per request whether it applies by resolving the current auth provider and its authentication
 * mode. Because the middleware options are built once, provider-specific values such as client
 * ids, secrets, entity ids, return URLs, certificates and identity providers are filled in later
 * by callbacks. Those callbacks find the auth provider from the principal, the session or cookies.
 * The static _authOptions field is shared between the SAML branch setup and
 * SelectIdentityProvider.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;
using System.IdentityModel.Metadata;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.SessionState;
using Kentor.AuthServices;
using Kentor.AuthServices.Configuration;
using Kentor.AuthServices.Metadata;
using Kentor.AuthServices.Owin;
using Kentor.AuthServices.Saml2P;
using Kentor.AuthServices.WebSso;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Provider;
using Owin;
using Owin.Security.Providers.LinkedIn;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;

namespace Evvitor.Web
{
  public static class AuthConfig
  {
    /// <summary>
    /// Token written into the OAuth options at startup and swapped for the real per-provider value
    /// at request time: in the authorize redirect by OnApplyRedirect, and in backchannel request
    /// bodies by BackchannelHttpMessageHandler. It uses only letters and underscores, so URL
    /// encoding leaves it unchanged and a plain string Replace still finds it.
    /// </summary>
    private const string CLIENT_ID_PLACEHOLDER = "__CLIENT_ID__";
    private const string CLIENT_SECRET_PLACEHOLDER = "__CLIENT_SECRET__";

    /// <summary>
    /// Relay-state keys that carry the original request path and query through the SAML round trip,
    /// so the ACS result can send the user back where they started.
    /// </summary>
    private const string EvvitorRedirectPath = "_EVVITOR_REDIRECT_PATH";
    private const string EvvitorRedirectUrlQuery = "_EVVITOR_REDIRECT_URL_QUERY";

    /// <summary>
    /// Set when the SAML branch is built during RegisterAuth. Until then it is null, and
    /// SelectIdentityProvider skips its cache update.
    /// </summary>
    private static KentorAuthServicesAuthenticationOptions _authOptions;

    public static bool AllowStandardAuthenticationFallback
    {
      // A missing setting gives null, which does not equal "true", so the fallback is off unless
      // the setting is explicitly "true" in any letter case.
      get
      {
        return string.Equals(ConfigurationManager.AppSettings.Get("AllowStandardAuthenticationFallback"), "true",
          StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// Returns standard authentication only when the fallback is enabled and no login auth
    /// providers are configured; in every other case it returns null.
    /// </summary>
    public static IAuthenticationService GetFallbackAuthenticationService()
    {
      if (!AllowStandardAuthenticationFallback)
        return null;

      var psa = AuthenticationHelper.GetConfiguredAuthProviders(WebApplication.ContextService.Current, forLogin: true).ToList();

      if (psa.Count == 0)
        return new StandardAuthentication();

      return null;
    }

    public static IdentityProvider GetIdentityProvider(AuthProviderData authProvider,
      out SamlClaimsIdentityMapping claimsMapping)
    {
      return GetIdentityProvider(WebApplication.Current.StorageContext, authProvider, out claimsMapping);
    }

    /// <summary>
    /// Delegates to StorageUtility.GetHighestRole on the provider's config item, with Role.None
    /// passed as the default; a null provider passes a null item.
    /// </summary>
    public static Role GetSamlFallbackAppRole(AuthProviderData authProvider, out bool isDeactivated)
    {
      return StorageUtility.GetHighestRole(authProvider?.ConfigItem, out isDeactivated, Role.None);
    }

    /// <summary>
    /// Resolves SAML IdP metadata for a provider as either raw bytes or a locator to redirect to.
    /// It returns true when either was found. The result is cached per config item under the
    /// SamlState metadata key, and false results are cached as well, so later calls skip storage
    /// access.
    /// </summary>
    public static bool LoadMetadata(IContext context, AuthProviderData authProvider, out byte[] metadataBytes,
      out string redirectLocator)
    {
      metadataBytes = null;
      redirectLocator = null;

      if (context == null)
        return false;

      var configItem = authProvider?.ConfigItem;

      if (configItem == null)
        return false;

      // Items loaded through an ItemProxy cache against their own storage context, so the cache
      // entry is tied to the storage that owns the item rather than to the caller's context.
      var cacheContext =
        (configItem as ItemProxy)?.Storage.Context ?? context;

      // The factory yields one of three shapes: false, a byte array (file-backed metadata), or a
      // string locator. The switch below maps each shape to the out parameters.
      var value = cacheContext.Cache.GetOrAdd(SamlState.GetMetadataCacheKey(configItem), _ =>
      {
        var storage = cacheContext?.Storage;
        var fileProtocols = cacheContext?.FileProtocols?.Settings;

        if (storage == null || fileProtocols == null)
          return false;

        var linksValue = StorageUtility.GetAttributeValue<LinksValue>(configItem, "ATX_SAML_IDP_METADATA", null);

        if (linksValue == null)
          return false;

        if (SamlState.IsSamlDeactivated(authProvider))
          // Auth provider Item is deactivated, so we want to cache a false value to help the cache run faster the
          // next time this is called.
          return false;

        // Link is a struct, so an empty link list gives a default link whose Locator is null, and
        // the check below returns false.
        var link = linksValue.Links.FirstOrDefault();

        if (string.IsNullOrWhiteSpace(link.Locator))
          return false;

        // When the first link points at a file protocol, each link is tried through its protocol
        // and the bytes of the first file obtained are used. If no file is obtained, an empty
        // array is cached, and that still counts as bytes to the caller.
        if (!string.IsNullOrWhiteSpace(link.FileProtocolKey))
          return linksValue.Links.Select(i => fileProtocols[i.FileProtocolKey]?.GetInstance()?.GetFile(i.Locator))
              .CheckNull()
              .Select(i => i.Owner.GetAsBytes(i.Key))
              .FirstOrDefault() ??
            Array.Empty<byte>();

        // With no file protocol, the locator itself is cached and returned to the caller as
        // redirectLocator.
        return link.Locator;
      });

      switch (value)
      {
        case byte[] bytes:
          metadataBytes = bytes;

          return true;

        case string redirect:
          redirectLocator = redirect;

          return true;

        default:
          return false;
      }
    }

    /// <summary>
    /// Only the first link of the signing-certificate attribute is used, and only when it names a
    /// file protocol and the context has protocol settings. The file bytes go through CertManager,
    /// whose out certificate is returned.
    /// </summary>
    public static X509Certificate2 LoadRequestSigningCertificate(IContext context, IItem item)
    {
      var certs = item != null ? StorageUtility.GetAttributeValue<LinksValue>(item, "ATX_SAML_AUTH_REQ_SIGN_CERT") : null;
      Link? signingCertLink = certs?.Links.FirstOrDefault();
      ReadOnlyDictionary<string, FileProtocolSetting> fileProtocols =  context?.FileProtocols?.Settings;

      if (signingCertLink.HasValue && signingCertLink.Value.FileProtocolKey != null && fileProtocols != null)
      {
        var fileProtocol = fileProtocols[signingCertLink.Value.FileProtocolKey]?.GetInstance();
        var file = fileProtocol?.GetFile(signingCertLink.Value.Locator);
        var signingCert = file?.Owner.GetAsBytes(file.Key);
        var crtMgr = new CertManager();

        crtMgr.VerifyRequestSigningCertificate(signingCert, out X509Certificate2 certificate, true);

        return certificate;
      }

      return null;
    }

    public static void RegisterAuth(IAppBuilder app)
    {
      // Switches Kentor AuthServices to SHA-256 XML signatures for the whole process before any
      // SAML options are built.
      Options.GlobalEnableSha256XmlSignatures();

      #region "OAuth"

      // OWIN MapWhen branches are tested in registration order and a matching request goes only
      // into that branch. The OAuth branch takes requests whose provider mode is "OAuth", and also
      // the LinkedIn and Microsoft callback paths, so callbacks reach it even when no mode can be
      // resolved.
      app.MapWhen(c =>
      {
        var authProvider =
          AuthenticationHelper.GetAuthProvider(c, WebApplication.Current.StorageContext);
        var currentContext = ServiceLocator.Current.GetService<IContextService>()?.Current;
        return (currentContext != null ? ContextUtility.GetEvvitorAuthenticationMode(currentContext, authProvider) : null) == "OAuth" ||
          c.Request.Uri.LocalPath.EndsWith("/signin-linkedin", StringComparison.OrdinalIgnoreCase) ||
          c.Request.Uri.LocalPath.EndsWith("/signin-microsoft", StringComparison.OrdinalIgnoreCase);
      }, a =>
      {
        // External logins sign into a short-lived cookie (five minutes) that only carries the
        // external identity to the next step.
        a.SetDefaultSignInAsAuthenticationType("ExternalCookie");

        a.UseCookieAuthentication(new CookieAuthenticationOptions
        {
          AuthenticationType = "ExternalCookie",
          AuthenticationMode = AuthenticationMode.Active,
          CookieName = ".AspNet.Evvitor.OAuth.ExternalCookies",
          ExpireTimeSpan = TimeSpan.FromMinutes(5),
        });

        #region "LinkedIn"

        // ClientId and ClientSecret are placeholders because one middleware instance serves every
        // auth provider; the real values are substituted per request.
        a.UseLinkedInAuthentication(new Owin.Security.Providers.LinkedIn.LinkedInAuthenticationOptions
        {
          AuthenticationMode = AuthenticationMode.Active,
          ClientId = CLIENT_ID_PLACEHOLDER,
          ClientSecret = CLIENT_SECRET_PLACEHOLDER,
          Provider = new Owin.Security.Providers.LinkedIn.LinkedInAuthenticationProvider
          {
            OnApplyRedirect = context =>
            {
              // The provider is resolved again from the OWIN context at redirect time, so each
              // request gets its own client id. For example, "...client_id=__CLIENT_ID__&..."
              // becomes "...client_id=abc123&...".
              var authProvider =
                AuthenticationHelper.GetAuthProvider(context.OwinContext, WebApplication.Current.StorageContext);

              context.Response.Redirect(context.RedirectUri
                .Replace(CLIENT_ID_PLACEHOLDER, AuthenticationHelper.GetOAuthClientId(authProvider)));
            },
            OnAuthenticated = context => Task.CompletedTask
          },
          BackchannelHttpHandler = new BackchannelHttpMessageHandler()
        });

        #endregion

        #region "Microsoft"

        a.UseMicrosoftAccountAuthentication(
          new Microsoft.Owin.Security.MicrosoftAccount.MicrosoftAccountAuthenticationOptions
          {
            AuthenticationMode = AuthenticationMode.Active,
            ClientId = CLIENT_ID_PLACEHOLDER,
            ClientSecret = CLIENT_SECRET_PLACEHOLDER,
            Provider = new Microsoft.Owin.Security.MicrosoftAccount.MicrosoftAccountAuthenticationProvider
            {
              OnApplyRedirect = context =>
              {
                var authProvider =
                  AuthenticationHelper.GetAuthProvider(context.OwinContext, WebApplication.Current.StorageContext);

                context.Response.Redirect(context.RedirectUri
                  .Replace(CLIENT_ID_PLACEHOLDER, AuthenticationHelper.GetOAuthClientId(authProvider)));
              },
              OnAuthenticated = context => Task.CompletedTask
            },
            BackchannelHttpHandler = new BackchannelHttpMessageHandler()
          });

        #endregion
      });

      #endregion

      #region "SAML2"

      // The SAML branch takes requests whose mode is "SAML", and also posts to the AuthServices
      // ACS endpoint, where the IdP response arrives.
      app.MapWhen(
        c =>
        {
          var authProvider =
            AuthenticationHelper.GetAuthProvider(c, WebApplication.Current.StorageContext);
          var currentContext = ServiceLocator.Current.GetService<IContextService>()?.Current;
          return (currentContext != null ? ContextUtility.GetEvvitorAuthenticationMode(currentContext, authProvider) : null) == "SAML" ||
            c.Request.Uri.LocalPath.EndsWith("/AuthServices/Acs", StringComparison.OrdinalIgnoreCase);
        },
        a =>
        {
          // "Cookies" is the default authentication type of CookieAuthenticationOptions, so the
          // cookie middleware registered next is the one SAML sign-ins are written to.
          a.SetDefaultSignInAsAuthenticationType("Cookies");
          a.UseCookieAuthentication(new CookieAuthenticationOptions());

          // The base options carry no entity id, return URL or certificate; those come from the
          // dynamic getters and from the per-provider IdentityProvider built in
          // GetIdentityProvider.
          var spOptions = CreateServiceProviderOptions(null, null, null);

          // The false argument stops Kentor from loading its settings from the configuration file;
          // everything is configured in code here.
          _authOptions = new KentorAuthServicesAuthenticationOptions(false)
          {
            SPOptions = spOptions,
            Notifications = new KentorAuthServicesNotifications
            {
              SelectIdentityProvider = SelectIdentityProvider,
              AuthenticationRequestCreated = (Saml2AuthenticationRequest authRequest, IdentityProvider idp,
                IDictionary<string, string> dictionary) =>
              {
                Uri dynamicReturnUrl = SPOptions_GetReturnUrlDynamically();
                if (dynamicReturnUrl != null)
                {
                  var uriBuilder = new UriBuilder(authRequest.AssertionConsumerServiceUrl)
                  {
                    // Take the returnUrl's scheme, host, and port and transpose
                    // them onto the authRequest's AssertionConsumerServiceUrl.
                    Scheme = dynamicReturnUrl.Scheme,
                    Host = dynamicReturnUrl.Host,
                    Port = dynamicReturnUrl.Port
                  };
                  authRequest.AssertionConsumerServiceUrl = uriBuilder.Uri;
                }

                // Both redirect keys are always written together here, which the ACS handler
                // relies on when it reads the query key after checking only the path key.
                dictionary[EvvitorRedirectPath] = HttpContext.Current.Request.Path;
                dictionary[EvvitorRedirectUrlQuery] = HttpContext.Current.Request.Url.Query;
                dictionary["RedirectUri"] = HttpContext.Current.Request.Url.AbsoluteUri;

              },
              SignInCommandResultCreated = (CommandResult cmdResult, IDictionary<string, string> dictionary) => { },
              AcsCommandResultCreated = (CommandResult cmdResult, Saml2Response _) =>
              {
                if (cmdResult.RelayData?.ContainsKey(EvvitorRedirectPath) == true)
                  cmdResult.Location = new Uri(
                    cmdResult.Location,
                    $"{cmdResult.RelayData[EvvitorRedirectPath]}{cmdResult.RelayData[EvvitorRedirectUrlQuery]}");
              }
            }
          };
          a.UseKentorAuthServicesAuthentication(_authOptions);
        }
      );

      #endregion

      #region "OIDC"

      // The OIDC branch takes requests whose mode is "Evvitor" and the "/signin-evvitor" callback,
      // which is the redirect URI set below.
      app.MapWhen(c =>
      {
        var authProvider =
          AuthenticationHelper.GetAuthProvider(c, WebApplication.Current.StorageContext);
        var currentContext = ServiceLocator.Current.GetService<IContextService>()?.Current;
        return (currentContext != null ? ContextUtility.GetEvvitorAuthenticationMode(currentContext, authProvider) : null) == "Evvitor" ||
          c.Request.Uri.LocalPath.EndsWith("/signin-evvitor", StringComparison.OrdinalIgnoreCase);
      },
        a =>
        {
          a.SetDefaultSignInAsAuthenticationType("ExternalCookie");
          a.UseCookieAuthentication(new CookieAuthenticationOptions
          {
            AuthenticationType = "ExternalCookie",
            AuthenticationMode = AuthenticationMode.Active,
            CookieName = ".AspNet.Evvitor.Oidc.ExternalCookies",
            ExpireTimeSpan = TimeSpan.FromMinutes(5)
          });

          // Authority and ClientId here are only initial values; RedirectToIdentityProvider
          // overwrites the issuer address and client id for each request. ResponseType "id_token
          // token" makes the access token come back with the id token.
          a.UseOpenIdConnectAuthentication(new OpenIdConnectAuthenticationOptions
          {
            AuthenticationType = "Evvitor",
            AuthenticationMode = AuthenticationMode.Active,
            Authority = "https://vendor.example",
            ClientId = "evvitor",
            ResponseType = "id_token token",
            BackchannelHttpHandler = new EvvitorBackchannelHttpMessageHandler(),
            Notifications = new OpenIdConnectAuthenticationNotifications
            {
              RedirectToIdentityProvider = context =>
              {
                var storageContext = WebApplication.Current.StorageContext;
                var authProvider =
                  AuthenticationHelper.GetAuthProvider(context.OwinContext, storageContext);
                var issuerAddress = AuthenticationHelper.GetOidcAuthority(authProvider);
                var clientId = AuthenticationHelper.GetOidcClientId(authProvider);
                var redirectUri = AuthenticationHelper.GetRequestBaseUri(context.OwinContext);
                // Any value of the "operator" query parameter, even an empty one, marks the
                // request as an operator sign-in.
                var teamIsOperator = context.OwinContext.Request.Query["operator"] != null;
                var team = storageContext.EvvitorWebAppUrl.TrimEnd('/');
                if(teamIsOperator)
                {
                  team = "operator:" + team;
                }

                context.ProtocolMessage.IssuerAddress = issuerAddress + "/connect/authorize";
                context.ProtocolMessage.ClientId = clientId;
                context.ProtocolMessage.RedirectUri = redirectUri + "/signin-evvitor";
                context.ProtocolMessage.SetParameter("team", team);

                return Task.CompletedTask;
              },
              SecurityTokenValidated = notification =>
              {
                var claimsIdentity = notification.AuthenticationTicket.Identity;

                if (claimsIdentity != null)
                {
                  // Removing the old claim first keeps exactly one access_token claim on the
                  // identity.
                  var accessTokenClaim = claimsIdentity.FindFirst("access_token");

                  if (accessTokenClaim != null)
                  {
                    claimsIdentity.RemoveClaim(accessTokenClaim);
                  }

                  //Always the access token from evvitor
                  claimsIdentity.AddClaim(new Claim("access_token", notification.ProtocolMessage.AccessToken));

                  // Issuing the grant directly makes the validated identity the persistent sign-in
                  // for this response.
                  IAuthenticationManager authManager = HttpContext.Current.GetOwinContext().Authentication;

                  authManager.AuthenticationResponseGrant = new AuthenticationResponseGrant(
                    new ClaimsPrincipal(claimsIdentity),
                    new AuthenticationProperties { IsPersistent = true }
                  );
                }

                return Task.CompletedTask;
              }
            }
          });
        }
      );

      #endregion
    }

    /// <summary>
    /// Builds Kentor service-provider options. A null entity id falls back to a fixed default, and
    /// a blank return URL leaves ReturnUrl null. Request signing is enabled only when a certificate
    /// is given, and then only if the IdP asks for signed requests.
    /// </summary>
    private static SPOptions CreateServiceProviderOptions(
      string entityId,
      string returnUrl,
      X509Certificate2 requestSigningCertificate)
    {
      #region "Organization Information"

      // A missing AssemblyCompany attribute gives a null company name through the null-conditional
      // access.
      var companyName = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
          typeof(AssemblyCompanyAttribute), false))?.Company;
      var organizationNames = new LocalizedEntryCollection<LocalizedName>
      {
        new(companyName, CultureInfo.InvariantCulture)
      };
      var contactPerson = new ContactPerson(ContactType.Support)
      {
        Company = companyName
      };
      contactPerson.EmailAddresses.Add("support@vendor.example");

      #endregion

      // TimeSpan with three arguments is hours, minutes and seconds, so metadata is cached for 42
      // seconds and advertised as valid for 7 hours 12 minutes.
      var spOptions = new SPOptions
      {
        EntityId = new EntityId(entityId ?? "http://vendor.example/web"),
        EntityIdGetter = SPOptions_GetEntityIdDynamically,
        AuthenticateRequestSigningBehavior = requestSigningCertificate != null ? SigningBehavior.IfIdpWantAuthnRequestsSigned : SigningBehavior.Never,
        ServiceCertificatesGetter = SPOptions_ServiceCertificatesGetter,
        ReturnUrl = string.IsNullOrWhiteSpace(returnUrl) ? null : new Uri(returnUrl),
        ReturnUrlGetter = SPOptions_GetReturnUrlDynamically,
        MetadataCacheDuration = new TimeSpan(0, 0, 42),
        MetadataValidDuration = new TimeSpan(7, 12, 0),
        WantAssertionsSigned = true,
        Organization = new Organization(organizationNames, organizationNames, new LocalizedEntryCollection<LocalizedUri> { new(new Uri("http://vendor.example"), CultureInfo.InvariantCulture) })
      };

      // see https://github.com/KentorIT/authservices#arbitraryaudienceuri
      spOptions.SystemIdentityModelIdentityConfiguration.AudienceRestriction
        .AudienceMode =
        AudienceUriMode
          .Never;

      if (requestSigningCertificate != null)
        spOptions.ServiceCertificates.Add(requestSigningCertificate);

      spOptions.Contacts.Add(contactPerson);

      return spOptions;
    }

    /// <summary>
    /// Builds the SAML IdentityProvider for a provider's config item. It returns null when the
    /// context is invalid or the IdP entity id or SSO URL is blank. When an IdentityProvider is
    /// built, claimsMapping is set too.
    /// </summary>
    private static IdentityProvider GetIdentityProvider(IContext context, AuthProviderData authProvider,
      out SamlClaimsIdentityMapping claimsMapping)
    {
      claimsMapping = null;

      if (context == null || !context.IsValid)
        return null;

      // A plain context without storage ids falls back to the admin storage names, so the URL
      // still has two segments.
      string storageId = (context as IStorageContext)?.StorageId ?? "_admin";
      string storageCollectionId = (context as IStorageContext)?.StorageCollectionId ?? (context as IStorageCollectionContext)?.StorageCollectionId ?? "_sysadmin";

      var ret = "/" + storageCollectionId + "/" + storageId;

      var request = HttpContext.Current.Request;
      var appPath = HttpRuntime.AppDomainAppVirtualPath;
      var url = $"{request.Url.Scheme}://{request.Url.Authority}{appPath}{ret}";

      var configItem = authProvider?.ConfigItem;

      string serviceProviderEntityId =
        configItem != null ? StorageUtility.GetAttributeValue<string>(configItem, "ATX_SAML_SP_ENTITY_ID") : null;
      string identityProviderEntityId =
        configItem != null ? StorageUtility.GetAttributeValue<string>(configItem, "ATX_SAML_IDP_ENTITY_ID") : null;
      // With no explicit SSO URL attribute, the IdP entity id is used as the SSO URL.
      string identityProviderSsoUrl =
        (configItem != null ? StorageUtility.GetAttributeValue<string>(configItem, "ATX_SAML_IDP_SINGLESIGNONURL") : null) ??
        identityProviderEntityId;
      X509Certificate2 requestSigningCertificate = LoadRequestSigningCertificate(context, configItem);

      var samlRet = url + "/";

      if (!string.IsNullOrWhiteSpace(identityProviderEntityId) && !string.IsNullOrWhiteSpace(identityProviderSsoUrl))
      {
        claimsMapping = GetSamlClaimsIdentityMapping(context, authProvider);

        var result = new IdentityProvider(new EntityId(identityProviderEntityId),
          CreateServiceProviderOptions(serviceProviderEntityId, samlRet, requestSigningCertificate))
        {
          SingleSignOnServiceUrl = new Uri(identityProviderSsoUrl),
          Binding = Saml2BindingType.HttpRedirect,
          AllowUnsolicitedAuthnResponse = true,
          WantAuthnRequestsSigned = requestSigningCertificate != null
        };

        using (new MonitoringScope("LoadMetadata - configured"))
        {
          // File-backed metadata is embedded as a base64 data URI. Otherwise the locator is used,
          // which is null when metadata could not be loaded.
          if (LoadMetadata(context, authProvider, out var metadataBytes, out var redirectLocator) && metadataBytes != null)
          {
            var metadataValue = Convert.ToBase64String(metadataBytes);

            result.MetadataLocation = "data:text/xml;base64," + metadataValue;
          }
          else
            result.MetadataLocation = redirectLocator;
        }

        // RULE: If a request signing certificate is supplied, then our Authentication Requests must also be signed
        result.WantAuthnRequestsSigned = requestSigningCertificate != null;

        return result;
      }

      return null;
    }

    /// <summary>
    /// Lookup order: the context's mapping for this provider, then a mapping object stored in
    /// storage, then SamlClaimsIdentityMapping.Default, so the result is non-null whenever the
    /// default is.
    /// </summary>
    private static SamlClaimsIdentityMapping GetSamlClaimsIdentityMapping(IContext context,
      AuthProviderData authProvider)
    {
      var mapping = context?.GetSamlClaimsIdentityMapping(authProvider);

      mapping ??= context?.Storage?.GetObject<SamlClaimsIdentityMapping>() ?? SamlClaimsIdentityMapping.Default;

      return mapping;
    }

    #region "Dynamic SPOptions Callbacks"

    /// <summary>
    /// Lookup order, first non-null wins: the current Evvitor principal; the session with the
    /// application context; cookies with the application context; and then session and cookies
    /// again with a context resolved from the app URL. Outside an HTTP request only the principal
    /// lookup is attempted, and it also needs a principal.
    /// </summary>
    private static void GetStorageContextAndAuthProvider(out StorageContext context,
      out AuthProviderData authProvider)
    {
      context = WebApplication.Current?.StorageContext;
      var httpContext = HttpContext.Current;
      var authManager = (httpContext?.User as IEvvitorPrincipal);
      var authProvider2 = authManager != null ? AuthenticationHelper.GetAuthProvider(authManager, context) : null;

      authProvider = authProvider2 ??
        (httpContext != null ? AuthenticationHelper.GetAuthProvider(httpContext.Session, context, throwOnInvalidContext: false) : null) ??
        (httpContext != null ? AuthenticationHelper.GetAuthProvider(httpContext.Request.Cookies, context) : null) ??
        (httpContext != null ? AuthenticationHelper.GetAuthProvider(httpContext.Session, BackchannelHttpMessageHandler.GetCurrentContextFromEvvitorAppUrl, throwOnInvalidContext: false) : null) ??
        (httpContext != null ? AuthenticationHelper.GetAuthProvider(httpContext.Request.Cookies, BackchannelHttpMessageHandler.GetCurrentContextFromEvvitorAppUrl) : null);
    }

    /// <summary>
    /// Returns null when the provider or its SP entity id attribute is missing.
    /// </summary>
    private static EntityId SPOptions_GetEntityIdDynamically()
    {
      GetStorageContextAndAuthProvider(out var context, out var authProvider);

      var configItem = authProvider?.ConfigItem;
      string serviceProviderEntityId =
        configItem != null ? StorageUtility.GetAttributeValue<string>(configItem, "ATX_SAML_SP_ENTITY_ID") : null;

      return serviceProviderEntityId != null ? new EntityId(serviceProviderEntityId) : null;
    }

    /// <summary>
    /// The return URL comes from the provider's authentication service; blank or missing gives
    /// null, and then AuthenticationRequestCreated leaves the ACS URL unchanged.
    /// </summary>
    private static Uri SPOptions_GetReturnUrlDynamically()
    {
      GetStorageContextAndAuthProvider(out var context, out var authProvider);

      string returnUrl =
        authProvider?.AuthenticationService.GetReturnUrl(context, authProvider?.ConfigItem);

      return !string.IsNullOrWhiteSpace(returnUrl) ? new Uri(returnUrl) : null;
    }

    private static ServiceCertificateCollection SPOptions_ServiceCertificatesGetter()
    {
      GetStorageContextAndAuthProvider(out var context, out var authProvider);

      var certificate = LoadRequestSigningCertificate(context, authProvider?.ConfigItem);

      // Returns null rather than an empty collection when no signing certificate is configured.
      return certificate != null ? new ServiceCertificateCollection { certificate } : null;
    }

    /// <summary>
    /// Called by Kentor to pick the IdP for a request. The provider is found from the session, then
    /// from cookies, and its IdentityProvider is built fresh each time.
    /// </summary>
    private static IdentityProvider SelectIdentityProvider(EntityId entityId, IDictionary<string, string> dictionary)
    {
      var httpContext = HttpContext.Current;
      var authProvider =
        (httpContext != null ? AuthenticationHelper.GetAuthProvider(httpContext.Session, WebApplication.Current?.StorageContext, throwOnInvalidContext: false) : null) ??
        (httpContext != null ? AuthenticationHelper.GetAuthProvider(httpContext.Request.Cookies, WebApplication.Current?.StorageContext) : null);

      var identityProvider = GetIdentityProvider(authProvider, out SamlClaimsIdentityMapping claimsMapping);

      if (identityProvider == null)
        return null;

      // Update the cache so that when a repeat lookup happens, it is quicker.
      if (_authOptions != null)
        _authOptions.IdentityProviders[identityProvider.EntityId] = identityProvider;

      return identityProvider;
    }

    #endregion

    #region "Particular Types"

    /// <summary>
    /// Outgoing HTTP handler for OAuth backchannel calls, such as token exchanges, that puts the
    /// real client credentials into request bodies.
    /// </summary>
    private class BackchannelHttpMessageHandler : HttpClientHandler
    {
      internal static IContext GetCurrentContextFromEvvitorAppUrl(string evvitorAppUrl)
      {
        evvitorAppUrl = evvitorAppUrl?.TrimEnd('/');

        var parts = evvitorAppUrl?.Split('/');

        if (parts == null || parts.Length < 2)
          return null;

        var storageCollectionId = parts[parts.Length - 2];
        var storageId = parts[parts.Length - 1];

        return WebApplication.GetWebApplication(storageCollectionId, storageId)?.StorageContext;
      }

      protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        System.Threading.CancellationToken cancellationToken)
      {
        // This handler may run off the request thread, so both the session and the cookies are
        // checked for null before use.
        var authProvider =
          (HttpContext.Current?.Session is HttpSessionState session
            ? AuthenticationHelper.GetAuthProvider(session, GetCurrentContextFromEvvitorAppUrl,
              throwOnInvalidContext: false)
            : null) ??
          (HttpContext.Current?.Request?.Cookies is HttpCookieCollection cookies
            ? AuthenticationHelper.GetAuthProvider(cookies, GetCurrentContextFromEvvitorAppUrl)
            : null);

        // Requests without a body pass through unchanged; only bodies get placeholder
        // substitution.
        if (request.Content != null)
        {
          var body = await request.Content.ReadAsStringAsync().ConfigureAwait(false);

          // Values are URL-escaped because the body is form-encoded; for example, a secret "a+b"
          // is sent as "a%2Bb". A missing id or secret is replaced with an empty string.
          body = body.Replace(CLIENT_ID_PLACEHOLDER, Uri.EscapeDataString(AuthenticationHelper.GetOAuthClientId(authProvider) ?? string.Empty))
            .Replace(CLIENT_SECRET_PLACEHOLDER, Uri.EscapeDataString(AuthenticationHelper.GetOAuthClientSecret(authProvider) ?? string.Empty));

          // The body is re-created as a UTF-8 form-urlencoded string, replacing the original
          // content and its headers.
          request.Content = new StringContent(body, Encoding.UTF8,
            "application/x-www-form-urlencoded");
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        return response;
      }
    }

    #endregion
  }
}
