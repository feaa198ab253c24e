using System.Web;
using System.Web.Mvc;
using Microsoft.Owin.Security;
using Evvitor.Base.Framework.Services.Authentication;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Answers 401 and asks the OWIN sign-in middleware of the given authentication type (an OAuth
    /// provider key or "Evvitor") to take the user to its login; after login the user returns to
    /// RedirectUri.
    /// </summary>
    public class ChallengeResult : HttpUnauthorizedResult
    {
        public ChallengeResult(AuthenticationHelper.AuthProviderKey? provider, string redirectUri)
            : this(provider?.ToString(), redirectUri)
        {
        }

        public ChallengeResult(string loginProvider, string redirectUri)
        {
            LoginProvider = loginProvider;
            RedirectUri = redirectUri;
        }

        public string LoginProvider { get; }

        public string RedirectUri { get; }

        public override void ExecuteResult(ControllerContext context)
        {
            var properties = new AuthenticationProperties { RedirectUri = RedirectUri };
            context.HttpContext.GetOwinContext().Authentication.Challenge(properties, LoginProvider);
            base.ExecuteResult(context);
        }
    }
}
