/*
 * MVC controller reachable without authentication and holding only read-only session state; it
 * serves the error page, permalink entry, SAML notice, unauthorized handling and a redirect for
 * legacy paths.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Web.Models;
using Evvitor.Web.Interfaces;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Base.Framework.Services.Authentication;

namespace Evvitor.Web.Controllers
{
	[SessionState(SessionStateBehavior.ReadOnly)]
	[AllowAnonymous]
    public class PublicController : Controller, IPublicController
    {
        public ActionResult Error(string id, string returnUrl, string returnUrlResourceKey, string exceptionText)
        {
            var model = new ErrorModel(id, returnUrl, returnUrlResourceKey, exceptionText);
            return View(model);
        }

        public ActionResult GoToPermaLink(string id)
        {
            // HEAD requests and requests carrying an X-IDCRL_ACCEPTED header get a plain "OK"
            // without the permalink being resolved; all others get a GoToPermaLinkResult built
            // from the id and the original query string.
            if ("HEAD".Equals(Request.HttpMethod, StringComparison.OrdinalIgnoreCase) || Request.Headers.AllKeys.Contains("X-IDCRL_ACCEPTED"))
            {
                return Content("OK");
            }
            return new GoToPermaLinkResult(id, Request.Url.Query);
        }

        public ActionResult SamlAuthRequired(string returnUrl)
        {
            return View("SamlAuthRequired", new SamlAuthRequiredModel(returnUrl));
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult UnAuthorized(string redirectUrl)
        {
            // Only a non-blank local URL is kept; anything else is replaced by the URL of
            // Home/Index.
            if (string.IsNullOrWhiteSpace(redirectUrl) || !Url.IsLocalUrl(redirectUrl))
            {
                redirectUrl = System.Web.LayoutHelpers.Url(ControllerContext, new { controller = "Home", action = "Index" }, null);
            }

            // The target is stored in the session before the client is sent to the Auth
            // controller's Index action.
            AuthenticationHelper.SetAuthRedirectValue(Session, redirectUrl);

            return RedirectToAction("Index", "Auth");
        }

		public ActionResult VariantsFixRedirect(string storagecollection, string tenant, string path)
		{
			// Rebuilds an app-relative path from the three route values and answers with a
			// permanent (301) redirect.
			return RedirectPermanent(Url.Content("~/" + storagecollection + "/" + tenant + "/" + path));
		}
    }
}
