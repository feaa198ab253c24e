/*
 * Renders dashboard tiles as partial views; each action differs only in the model type it expects.
 * TileView takes the model from the route value "model" rather than from request data, and answers
 * 404 when it is absent or of another type. Session state is read-only, so tile requests don't
 * take a write lock on the session.
 */
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.TileModels;

using System.Web.Mvc;

namespace Evvitor.Web.Controllers
{
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class TilesController : Controller
    {
        #region View Methods.

        public ActionResult DashboardBarTile()
        {
            return TileView<DashboardBarTileModel>();
        }

        public ActionResult DashboardGaugeTile()
        {
            return TileView<GaugeTileModel>();
        }

        public ActionResult DashboardPieTile()
        {
            return TileView<DashboardPieTileModel>();
        }

        public ActionResult LinkTile()
        {
            return TileView<LinkTileModel>();
        }

        public ActionResult ListTile()
        {
            return TileView<ListTileModel>();
        }

        public ActionResult LiveTile()
        {
            return TileView<LiveTileModel>();
        }

        public ActionResult SearchTile()
        {
            return TileView<SearchTileModel>();
        }

        public ActionResult TaskTile()
        {
            return TileView<TaskTileModel>();
        }

        private ActionResult TileView<TModel>() where TModel : class
        {
            if (base.Url.RequestContext.RouteData.Values.ContainsKey("groupId"))
            {
                // An optional groupId route value is copied to ViewBag as a string.
                base.ViewBag.GroupId = base.Url.RequestContext.RouteData.Values["groupId"].ToString();
            }

            // Makes the parent view context available for child partial views.
            base.ViewBag.ParentViewContext = base.ControllerContext.ParentActionViewContext;

            // The route model must be an instance of TModel. For example, a DashboardPieTile call
            // whose route model is a ListTileModel ends in HttpNotFound.
            if (base.Url.RequestContext.RouteData.Values.ContainsKey("model") && base.Url.RequestContext.RouteData.Values["model"] != null && base.Url.RequestContext.RouteData.Values["model"] is TModel)
            {
                return base.PartialView(base.Url.RequestContext.RouteData.Values["model"] as TModel);
            }

            return base.HttpNotFound("Model not found!");
        }

        #endregion
    }
}
