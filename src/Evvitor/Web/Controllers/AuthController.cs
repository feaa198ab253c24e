/*
 * The controller runs sign-in and sign-out for the configured authentication providers. Index
 * chooses the route: one usable provider goes straight to Custom, none with fallback allowed goes
 * to Custom without an id, and anything else goes to the Select page. Custom finds the provider by
 * its computed id and stores it in session; for SAML, OAuth and Evvitor it also stores it in
 * response cookies, then redirects to the matching Start*Login action. Logout reads that provider
 * back from session to pick the matching logout action. Session is the shared state: the chosen
 * provider, the stored redirect target and the ATX_ROLE_INACTIVE flag.
 * ServiceProviderFederationMetaData builds SAML service-provider metadata, and Icon serves each
 * provider's picture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using static System.Web.LayoutHelpers;
using static System.Web.LocalizationHelpers;
using System.Web.Mvc;
using Evvitor.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using static Evvitor.Base.WebUtilities.WebApplication;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Models.Auth;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;

namespace Evvitor.Web.Controllers
{
    public class AuthController : Controller, IPublicController
    {
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Custom(string id)
        {
            var context = ContextService.Current;
            // Without a current context no provider list can be built, so the request ends as 404.
            if (context == null) return HttpNotFound();

            // onlyEnabled is false, so a provider hidden from the Index count can still be reached
            // directly by id. The first provider whose computed id equals id wins; an unmatched or
            // null id gives a null tuple.
            var tuple = AuthenticationHelper
                .GetConfiguredAuthProviders(context, onlyEnabled: false, onlyVisible: true)
                .FirstOrDefault(tuple => tuple.AuthenticationService.GetId(context, tuple.ConfigItem) == id);
            var configItem = tuple?.ConfigItem;
            // With no match the fallback service is used with a null configItem. Index relies on
            // this when it redirects to Custom without an id.
            var authenticationService = tuple?.AuthenticationService ?? AuthConfig.GetFallbackAuthenticationService();
            if (authenticationService == null) return HttpNotFound();

            // Stored before the switch because every Start*Login action and Logout read the
            // provider back from session.
            AuthenticationHelper.SetAuthProvider(Session, context, configItem, authenticationService);
            // Standard login is the only branch that skips the cookie write. An unrecognised
            // service type gives a 500, not a 404.
            switch (authenticationService)
            {
                case SamlAuthentication _:
                    AuthenticationHelper.SetAuthProvider(Response.Cookies, Session);
                    return RedirectToAction(nameof(StartSamlLogin));
                case StandardAuthentication _:
                    return RedirectToAction(nameof(StartStandardLogin));
                case OAuthAuthentication _:
                    AuthenticationHelper.SetAuthProvider(Response.Cookies, Session);
                    return RedirectToAction(nameof(StartOAuthLogin));
                case EvvitorAuthentication _:
                    AuthenticationHelper.SetAuthProvider(Response.Cookies, Session);
                    return RedirectToAction(nameof(StartEvvitorLogin));
                default:
                    return new HttpStatusCodeResult(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Every missing step falls back to the built-in default PNG: no service, no picture link,
        /// an unknown file protocol key, a file not found, or a MIME type that is not an exact
        /// match.
        /// </summary>
        public ActionResult Icon(string id, IContext validatedContext)
        {
            var context = ContextService.Current;
            if (context == null) return HttpNotFound();

            ActionResult DefaultResult() => File(Resources.LoginDefaultIcon, "image/png");

            var tuple = AuthenticationHelper
                .GetConfiguredAuthProviders(context, onlyEnabled: false, onlyVisible: true)
                .FirstOrDefault(tuple => tuple.AuthenticationService.GetId(context, tuple.ConfigItem) == id);
            var configItem = tuple?.ConfigItem;
            var authenticationService = tuple?.AuthenticationService ?? AuthConfig.GetFallbackAuthenticationService();
            if (authenticationService == null) return DefaultResult();

            // For the fallback service configItem is null, so pic has no value and the default
            // icon is returned. Only the first link is used.
            var picsValue = configItem?.GetAttributeValue<LinksValue>("ATX_AUTH_PICTURE", CultureInfo.InvariantCulture);
            var pic = picsValue?.Links?.FirstOrDefault();
            if (!pic.HasValue) return DefaultResult();

            // File protocols come from validatedContext, not from the ContextService context used
            // for the provider lookup.
            var fileProtocols = validatedContext.FileProtocols;
            if (fileProtocols.Settings.TryGetValue(pic.Value.FileProtocolKey, out var fileProtocolSetting))
            {
                var fileProtocol = fileProtocolSetting.GetInstance();
                var pIcon = fileProtocol.GetFile(pic.Value.Locator);
                if (pIcon == null) return DefaultResult();

                // A guessed MIME type (exactMatch false) does not serve the file; control falls
                // through to the default icon.
                var mime = MimeTypeUtility.GetMIMEType(pIcon.Name, out var exactMatch, pIcon.ContentType);
                if (exactMatch) return File(fileProtocol.GetAsBytes(pIcon.Key), mime);
            }

            return DefaultResult();
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Index()
        {
            var context = ContextService.Current;
            if (context == null) return HttpNotFound();

            // Only enabled, visible providers count here, unlike Custom and Icon, which accept
            // disabled ones.
            var configAsList = AuthenticationHelper
                .GetConfiguredAuthProviders(context, onlyEnabled: true, onlyVisible: true)
                .ToList();
            // Exactly one provider skips the selection page, but only while the inactive-role flag
            // is unset. With the flag set the user goes to Select so the unauthorized state is
            // shown.
            if (configAsList.One() && !IsUnauthorized) return RedirectToAction(nameof(Custom), new { id = configAsList[0].AuthenticationService.GetId(context, configAsList[0].ConfigItem) });
            if (configAsList.IsEmpty() && AuthConfig.AllowStandardAuthenticationFallback) return RedirectToAction(nameof(Custom));

            // Reached with two or more providers, with the flag set, or with none when fallback is
            // not allowed.
            return RedirectToAction(nameof(Select));
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Logout()
        {
            // If the session has no provider, for example after it expired, the default branch
            // clears session and user locally.
            var authProvider = AuthenticationHelper.GetAuthProvider(Session, ContextService.Current);

            switch (authProvider?.AuthenticationService)
            {
                case SamlAuthentication _:
                    return RedirectToAction(nameof(StartSamlLogout));
                case StandardAuthentication _:
                    return RedirectToAction(nameof(StorageSecurityController.Logout), "StorageSecurity", new { area = "BasePlugin" });
                case OAuthAuthentication _:
                    return RedirectToAction(nameof(StartOAuthLogout));
                case EvvitorAuthentication _:
                    return RedirectToAction(nameof(StartEvvitorLogout));
                default:
                    Session.Abandon();
                    ControllerContext.HttpContext.User = null;
                    return new RedirectResult(ControllerContext.Url("~/{storagecollection}/{tenant}/{data}/{lcid}"));
            }
        }

        /// <summary>
        /// Index reads this flag without clearing it. Select removes it after building its model,
        /// so it lasts until the next Select view.
        /// </summary>
        private bool IsUnauthorized => Session["ATX_ROLE_INACTIVE"]?.ToString() == "ATX_ROLE_INACTIVE";

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Select()
        {
            var context = ContextService.Current;
            if (context == null) return HttpNotFound();

            // While the flag is set, the page gets no providers to choose from.
            var configAsList = IsUnauthorized
                ? Enumerable.Empty<AuthProviderData>()
                : AuthenticationHelper.GetConfiguredAuthProviders(context, onlyEnabled: true, onlyVisible: true);
            // Set only when the feature is active, the context is a storage context and its
            // ValidUntil lies in the past. When set, it takes priority over the provider's
            // configured SAML failure remark.
            var samlFailureRemark = context.ActivatedFeatures.Contains("EvvitorForFreeFeature")
                                    && context is IStorageContext storageContext
                                    && storageContext.StorageMetaData.ValidUntil < DateTime.Now
                ? "StorageNoLongerValidLogInFailureRemark".Localize(context, WebApplication.Current.CurrentCulture)
                : null;
            var model = new SelectModel(context, configAsList)
            {
                IsUnauthorized = IsUnauthorized,
                LoginFailureRemark = samlFailureRemark
                                     ?? AuthenticationHelper.GetAuthProvider(Session, context)?.ConfigItem
                                         ?.GetAttributeValue<string>("ATX_SAML_LOGIN_FAILURE_REMARK",
                                             WebApplication.Current.CurrentCulture)
            };
            ViewBag.ParentViewContext = ControllerContext;
            // Cleared after the model is built, so a reload of Select lists the providers again.
            Session.Remove("ATX_ROLE_INACTIVE");

            return View(model);
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult ServiceProviderFederationMetaData(string id)
        {
            var context = ContextService.Current;
            if (context == null) return HttpNotFound();

            var tuple = AuthenticationHelper
                .GetConfiguredAuthProviders(context, onlyEnabled: false, onlyVisible: true)
                .FirstOrDefault(tuple => tuple.AuthenticationService.GetId(context, tuple.ConfigItem) == id);

            // Used when there is no tuple or the attribute returns null.
            var entityID = tuple?.ConfigItem?.GetAttributeValue<string>("ATX_SAML_SP_ENTITY_ID");
            if (entityID is null) entityID = "http://sp.example/web";

            // The provider gives at most one ACS URL, its return URL, dropped if blank. With no
            // tuple the expression is null.
            var acsServices = tuple?.AuthenticationService.GetReturnUrl(context, tuple.ConfigItem)
                                  .YieldThis()
                                  .Where(url => !string.IsNullOrWhiteSpace(url))
                              ?? null;
            // Without a usable provider URL, the host's SSL bindings become the ACS locations.
            if (acsServices.IsEmpty()) acsServices = WebExtensions.GetSslBindings().Select(b => b.ToString());

            var requestCertificate = AuthConfig.LoadRequestSigningCertificate(context, tuple?.ConfigItem);
            // The KeyDescriptor is emitted only when a request-signing certificate loads. Its DER
            // bytes (RawData) are base64-encoded as the XML-DSig X509Certificate content.
            var keyDescriptor = requestCertificate == null
                ? ""
                : "<md:KeyDescriptor>" +
                  "<ds:KeyInfo>" +
                  "<ds:X509Data>" +
                  "<ds:X509Certificate>" +
                  Convert.ToBase64String(requestCertificate.RawData) +
                  "</ds:X509Certificate>" +
                  "</ds:X509Data>" +
                  "</ds:KeyInfo>" +
                  "</md:KeyDescriptor>";

            var statements = string.Join(Environment.NewLine, acsServices
                .Select(url => url.Trim())
                .Select(url => url.TrimEnd('/'))
                .Select(url => url.EndsWith(@"/AuthServices/Acs", StringComparison.OrdinalIgnoreCase)
                    ? url
                    : url + @"/AuthServices/Acs")
                .Select(url => @"<md:AssertionConsumerService isDefault=""true"" index=""0"" Binding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"" Location=""" + url + @""" />"));

            // The three template placeholders are filled by plain string replacement.
            var xmlAsString = Resources.SPFederationMetadata
                .Replace("[[ENTITY_ID]]", entityID)
                .Replace("<!--KEYDESC-->", keyDescriptor)
                .Replace("<!--ACSURLS-->", statements);
            // The MIME type comes from the .xml file name, and passing the name makes the response
            // a download under it.
            return File(Encoding.UTF8.GetBytes(xmlAsString), MimeTypeUtility.GetMIMEType(SPFILENAME), SPFILENAME);
        }

        private const string SPFILENAME = "ServiceProviderFederationMetaData.xml";
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult StartOAuthLogin()
        {
            var authProvider = AuthenticationHelper.GetAuthProvider(Session, ContextService.Current);
            // The OAuth provider key comes from the provider stored in session by Custom.
            var providerType = AuthenticationHelper.GetOAuthProviderKey(authProvider);
            // A stored redirect value takes priority; otherwise the login returns to Home/Index.
            var returnUrl = AuthenticationHelper.GetAuthRedirectValue(Session)
                            ?? ControllerContext.Url(new { controller = "Home", action = "Index" });
            return new ChallengeResult(providerType, returnUrl);
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult StartOAuthLogout()
        {
            // Session and user are cleared before the cookies are expired.
            Session.Abandon();
            ControllerContext.HttpContext.User = null;

            foreach (var fn in
                new[] { ".AspNet.Cookies", "AUTH_1B76025051224B698455ABE83EF51338",
                    "AUTH_8E5BC2C5ABE44CFE9FF8178E77FED07E", "PZ.Sy.Base.User.UserName",
                    "PZ.Sy.Std.LCID" })
            {
                // Each cookie is removed from the response, then re-added empty with an expiry one
                // day in the past, which tells the browser to delete it. StartSamlLogout and
                // StartEvvitorLogout expire the same five names.
                Response.Cookies.Remove(fn);
                Response.Cookies.Add(new HttpCookie(fn)
                {
                    Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1)),
                    Secure = true,
                    HttpOnly = true
                });
            }

            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Because of Authorize, only an authenticated request reaches the body, which then just
        /// redirects to the stored target.
        /// </summary>
        [Authorize]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult StartSamlLogin()
        {
            return Redirect(AuthenticationHelper.GetAuthRedirectValue(Session)
                            ?? ControllerContext.Url(new { controller = "Home", action = "Index" }));
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult StartSamlLogout()
        {
            // Provider, certificate and identity provider are read before Session.Abandon, since
            // the provider lives in session.
            var authProvider = AuthenticationHelper.GetAuthProvider(Session, ContextService.Current);
            var requestCertificate = AuthConfig.LoadRequestSigningCertificate(ContextService.Current, authProvider?.ConfigItem);
            var identityProvider = AuthConfig.GetIdentityProvider(authProvider, out _);
            Session.Abandon();
            ControllerContext.HttpContext.User = null;
            // All three must be present for single logout. On that path the cookies below are not
            // expired here; otherwise logout stays local.
            if (requestCertificate != null && identityProvider != null && identityProvider.SingleLogoutServiceUrl != null)
            {
                return Redirect("~/AuthServices/Logout");
            }

            foreach (var fn in new[] { ".AspNet.Cookies", "AUTH_1B76025051224B698455ABE83EF51338", "AUTH_8E5BC2C5ABE44CFE9FF8178E77FED07E", "PZ.Sy.Base.User.UserName", "PZ.Sy.Std.LCID" })
            {
                Response.Cookies.Remove(fn);
                Response.Cookies.Add(new HttpCookie(fn) { Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1)), Secure = true, HttpOnly = true });
            }

            return RedirectToAction(nameof(Index));
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult StartStandardLogin()
        {
            var authProvider = AuthenticationHelper.GetAuthProvider(Session, ContextService.Current);
            // Standard login counts as configured when the session provider is standard and either
            // has a config item or fallback is allowed.
            var isPresentAndConfigured =
                authProvider?.AuthenticationService is StandardAuthentication &&
                (authProvider?.ConfigItem != null || AuthConfig.AllowStandardAuthenticationFallback);

            ViewBag.RedirectUrl = AuthenticationHelper.GetAuthRedirectValue(Session)
                                  ?? ControllerContext.Url(new { controller = "Home", action = "Index" });

            // A missing setting compares unequal, so it counts as false; the value is matched
            // ignoring case.
            var deactivateLoginPageIfSamlIsInUse = string.Equals(
                System.Web.Configuration.WebConfigurationManager.AppSettings["Evvitor.DeactivateLoginPageIfSamlIsInUse"],
                "true",
                StringComparison.OrdinalIgnoreCase);
            // The view gets true except when SAML redirection should show instead. For example,
            // with no standard provider, the setting "true" and SAML activated, it gets false.
            var displaySamlRedirection = !isPresentAndConfigured && deactivateLoginPageIfSamlIsInUse && SamlState.IsSamlActivated(authProvider);
            return View("UnAuthorized", !displaySamlRedirection);
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult StartEvvitorLogin()
        {
            // Same redirect-target rule as the OAuth start: the stored session value, else
            // Home/Index.
            var returnUrl = AuthenticationHelper.GetAuthRedirectValue(Session)
                            ?? ControllerContext.Url(new { controller = "Home", action = "Index" });
            // The challenge is issued against the authentication type named "Evvitor".
            return new ChallengeResult("Evvitor", returnUrl);
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult StartEvvitorLogout()
        {
            // Same cleanup as StartOAuthLogout: clear session and user, expire the same cookies,
            // then return to Index.
            Session.Abandon();
            ControllerContext.HttpContext.User = null;

            foreach (var fn in
                new[] { ".AspNet.Cookies", "AUTH_1B76025051224B698455ABE83EF51338",
                    "AUTH_8E5BC2C5ABE44CFE9FF8178E77FED07E", "PZ.Sy.Base.User.UserName",
                    "PZ.Sy.Std.LCID" })
            {
                Response.Cookies.Remove(fn);
                Response.Cookies.Add(new HttpCookie(fn)
                {
                    Expires = DateTime.Now.Subtract(TimeSpan.FromDays(1)),
                    Secure = true,
                    HttpOnly = true
                });
            }

            return RedirectToAction(nameof(Index));
        }
    }
}
