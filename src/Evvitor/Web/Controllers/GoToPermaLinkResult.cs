using System.Globalization;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Sends a permalink request of the public "go" route on to <see cref="PermaLinkGoController"/>,
    /// which resolves the link for the signed-in user; a request without a user is signed in by the
    /// authorize filters on the way. The original query string goes along unchanged.
    /// </summary>
    public class GoToPermaLinkResult : ActionResult
    {
        public GoToPermaLinkResult(string id, string query)
        {
            Id = id;
            Query = query;
        }

        public string Id { get; }

        public string Query { get; }

        public override void ExecuteResult(ControllerContext context)
        {
            var values = context.RouteData.Values;
            var url = new UrlHelper(context.RequestContext, RouteTable.Routes).RouteUrl("default", new RouteValueDictionary
            {
                ["storagecollection"] = values["storagecollection"],
                ["tenant"] = values["tenant"],
                ["data"] = WebApplication.ExportSubFolderName,
                ["lcid"] = values["lcid"] ?? CultureInfo.CurrentUICulture.LCID,
                ["controller"] = "PermaLinkGo",
                ["action"] = nameof(PermaLinkGoController.Index),
                ["id"] = Id
            });

            new RedirectResult(url + Query).ExecuteResult(context);
        }
    }
}
