/*
 * Resolves a permalink id into a redirect. The link is looked up in storage and checked against
 * the current user and context. It is then expanded into a URL from the base URL, storage
 * collection, tenant and the incoming query strings. An unknown id and a target that is not valid
 * lead to different error redirects.
 */
namespace Evvitor.Web.Controllers {
    using global::Evvitor.Base.Framework;
    using global::Evvitor.Base.Framework.Services.ContextService;
    using global::Evvitor.Base.WebUtilities;
    using global::Evvitor.Base.WebUtilities.Security;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using global::Evvitor.Base.Framework.FrameworkServices.Utilities;

    public class PermaLinkGoController : Controller {
        public ActionResult Index(string id) {
            var linkObj = ((ContextBase)WebApplication.Current.StorageContext).Storage.GetPermaLink(id);
            if (linkObj != null) {
                // A request whose principal is not an EvvitorPrincipal leaves user null, and that
                // null is still passed to the target check and the URL expansion.
                EvvitorPrincipal principal = System.Web.HttpContext.Current.User as EvvitorPrincipal;
                IUser user = principal?.User;
                var context = WebApplication.Current.StorageContext;
                if (linkObj.HasValidTarget(user, context)) {
                    string baseUrl = System.Web.HttpContext.Current.GetBaseUrl();
                    string currentStorageCollection = WebApplication.CurrentStorageCollection;
                    string currentTenant = WebApplication.CurrentTenant;

                    // Every incoming query parameter is passed on. A key given several times
                    // arrives as the comma-joined value that NameValueCollection returns.
                    Dictionary<string, string> queryStrings = this.Request.QueryString.AllKeys.ToDictionary((string k) => k, (string k) => this.Request.QueryString[k]);

                    return this.Redirect(linkObj.GetExpandedLinkUrlString(baseUrl, currentStorageCollection, currentTenant, user, context, queryStrings));
                }
                else {
                    return this.ControllerContext.RedirectToError("UnknownPermaLinkTarget", null, null);
                }
            }
            else {
                return this.ControllerContext.RedirectToError("UnknownPermaLinkId", null, null);
            }
        }
    }
}
