/*
 * MVC controller for the storage sign-in pages and a per-user info endpoint. Login and Logout
 * accept a redirect URL only when IsLocalRedirect approves it, and otherwise fall back to the
 * storagecollection/tenant/data/lcid route template. Logout also ends the session. UserInfo looks
 * the user up in the current storage context and returns JSON holding an avatar image and display
 * names, or an error result.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using System;
using System.Net;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Mvc;
using Evvitor.Base.Framework;
using System.Globalization;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    public class StorageSecurityController : Controller
    {
        public ActionResult Login(string redirectUrl)
        {
            ViewBag.RedirectUrl = IsLocalRedirect(redirectUrl) ?
                redirectUrl :
                LayoutHelpers.Url(ControllerContext, "~/{storagecollection}/{tenant}/{data}/{lcid}", null);

            return View();
        }

        public ActionResult Logout(string redirectUrl = "")
        {
            // The session is abandoned before the redirect result is built. The target goes
            // through the same local check as Login.
            HttpContext.Session.Abandon();
            return new RedirectResult(IsLocalRedirect(redirectUrl) ? redirectUrl : LayoutHelpers.Url(ControllerContext, "~/{storagecollection}/{tenant}/{data}/{lcid}", null));
        }

        private bool IsLocalRedirect(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            if (Url.IsLocalUrl(url))
                return true;

            Uri uri;
            return Request.Url != null
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && string.Equals(uri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Responses are cached for 86400 seconds (one day) on both server and client, varied by
        /// the custom LoggedUserName value rather than by query parameters.
        /// </summary>
        [OutputCache(Duration = 86400, VaryByParam = "", VaryByCustom = "LoggedUserName", Location = OutputCacheLocation.ServerAndClient)]
        [HttpGet]
        public ActionResult UserInfo(string id, string data)
        {
            var result = new OperationResult();

            var role = ApplicationUtility.ParseRole(data);

            var context = WebApplication.Current.StorageContext;
            // With no valid storage context, or no user with the given origin key, control falls
            // through to the error result at the end.
            if (context != null && context.IsValid)
            {
                var user = StorageUtility.LoadByOriginKey<IUser>(context.Storage, id);
                if (user != null)
                {
                    using (var client = new WebClient())
                    {
                        // The image is requested by the MD5 hash of the user's name and returned
                        // base64-encoded in the name field. The data field holds the user name and
                        // the first and last name attributes, read in the current UI culture and
                        // joined by a space.
                        var imageData = client.DownloadData(string.Format("http://www.gravatar.com/avatar/{0}", CommonUtility.GetMD5Hash(user.Name)));

                        return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Success), new
                        {
                            name = Convert.ToBase64String(imageData),
                            data = new string[2] { user.Name, string.Format("{0} {1}", StorageUtility.GetAttributeValue(user, "ATX_FIRST_NAME", CultureInfo.CurrentUICulture), StorageUtility.GetAttributeValue(user, "ATX_LAST_NAME", CultureInfo.CurrentUICulture)) }
                        }, role);
                    }
                }
            }

            return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), role);
        }
    }
}
