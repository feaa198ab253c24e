/*
 * Serves the parts of a facet page: the full Index view, partial views for the grid, list, insert
 * form, layout and overview, a print view, a thumbnail icon, and two POST actions that insert or
 * reorder elements. Most GET actions take a ContextToken and copy the facet type name and view key
 * into ViewBag for the views. The POST actions take a FacetViewSelection, get a parent proxy from
 * the view's data source, and ask that data source whether the operation is allowed before doing
 * it. They answer with a serialized OperationResult, where Reselect tells the client which
 * elements to select after the change. Several actions are output-cached for one day (60*60*24
 * seconds) and also vary by the LoggedUserNameAndRole custom key.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Resources = Evvitor.Base.Resources;
    using Evvitor.Web.Interfaces.Filters;
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.UI;

    public partial class FacetController : Controller
    {

        // Called to retrieve partial View with Grid
        public ActionResult Grid(ContextToken token)
        {
            this.ViewBag.FacetName = token.Facet.Type.Name;
            this.ViewBag.ViewDefinitionName = token.FacetView.Key;

            // Flag serverSideSorting so that JS code can properly handle columns and pagination 
            this.ViewBag.IsServerSideSortingEnabled = token.FacetView.DataSource.IsServerSideSortingSupported;
            this.ViewBag.IsServerSideFilteringEnabled = token.FacetView.DataSource.IsServerSideFilteringSupported;

            // The model is the FacetView itself, rendered by the partial view matching the action
            // name.
            return this.PartialView(token.FacetView);
        }

        // Called to retrive icon from FacetView or Facet type thumbnail
        [HttpGet]
        [Compression]
        [OutputCache(Location = OutputCacheLocation.ServerAndClient, Duration = 1 * 60 * 60 * 24, VaryByParam = "id;render;compilationId")]
        public FileResult Icon(ContextToken token)
        {
            // The view's own thumbnail wins; the facet type's thumbnail is the fallback. The bytes
            // are always labelled image/png and cached on server and client per id, render and
            // compilationId.
            byte[] thumbnail = token.FacetView.GetThumbnail();

            if (thumbnail == null)
            {
                thumbnail = token.Facet.Type.GetThumbnail();
            }

            return new FileContentResult(thumbnail, "image/png");
        }

        [CheckCurrentFacet("id")]
        [OutputCache(Location = OutputCacheLocation.Server, Duration = 1 * 60 * 60 * 24, VaryByParam = "*", VaryByCustom = "LoggedUserNameAndRole")]
        public ActionResult Index(string id, Facet validatedFacet, bool isDialog = false)
        {
            // If the facet type fails the role check, the response is 404 rather than an access
            // error.
            if (!validatedFacet.Type.IsValidByRoles())
            {
                return this.HttpNotFound();
            }

            // A "view" query parameter is turned into a hash fragment, e.g.
            // /Index/abc?view=grid&x=1 redirects to /Index/abc?x=1#/grid, and /Index/abc?view=grid
            // becomes /Index/abc#/grid.
            string viewParamValue = this.Request.QueryString.Get("view");
            if (viewParamValue != null)
            {
                Uri newRequest = this.Request.Url;
                // ParseQueryString gives a collection whose ToString re-encodes the remaining
                // parameters as a query string, which the Format call relies on.
                NameValueCollection query = HttpUtility.ParseQueryString(newRequest.Query);
                query.Remove("view");
                string queryPath = newRequest.GetLeftPart(UriPartial.Path);
                return this.Redirect(new Uri(query.Count > 0 ? string.Format("{0}?{1}", queryPath, query) : queryPath).ToString() + "#/" + viewParamValue);
            }

            // isDialog defaults to false and is passed into the model for the view to use.
            return this.View(new FacetModel(validatedFacet, isDialog));
        }

        [OutputCache(Location = OutputCacheLocation.Client, Duration = 1 * 60 * 60 * 24, VaryByParam = "id;data;compilationId", VaryByCustom = "LoggedUserNameAndRole")]
        public ActionResult Insert(ContextToken token, string detailId = null)
        {
            this.ViewBag.FacetName = token.Facet.Type.Name;
            this.ViewBag.ViewDefinitionName = token.FacetView.Key;
            // DetailId stays null when the caller gives none.
            this.ViewBag.DetailId = detailId;
            // Unlike Grid, the model here is the Facet, not the FacetView.
            return this.PartialView("Insert", token.Facet);
        }

        [HttpPost]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult InsertElement(FacetViewSelection selection, string type, string title)
        {
            OperationResult result = new OperationResult();
            IFacetViewDataSource dataSource = selection.FacetView.DataSource;
            ProxyBase parentProxy = dataSource.GetProxy(selection);
            // A refused insert returns an Error result with no payload and changes nothing.
            if (!dataSource.CanInsert(selection.Token, parentProxy, type))
            {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.Viewer);
            }

            // Insert returns the proxy of the new element, which is read back on the next line.
            var proxy = dataSource.Insert(selection.Token, parentProxy, type, title);

            // The new element's values from GetValues go to the client with a Reselect result so
            // it can select the inserted row.
            return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Reselect), StorageUtility.YieldThis<IDictionary<string, object>>(dataSource.GetValues(selection.Token, proxy)), selection.Token);
        }

        // Called to retrive partial-view from Layout facet
        public ActionResult LayoutView(ContextToken token)
        {
            // Only layout views can be rendered here; any other view type, or a null view, gives
            // 404.
            LayoutFacetView layoutView = token.FacetView as LayoutFacetView;
            if (layoutView == null)
            {
                return this.HttpNotFound();
            }

            return this.PartialView(layoutView);
        }

        // Called to retrive partial-view from token
        [OutputCache(Location = OutputCacheLocation.Client, Duration = 1 * 60 * 60 * 24, VaryByParam = "id;data;compilationId", VaryByCustom = "LoggedUserNameAndRole")]
        public ActionResult List(ContextToken token)
        {
            this.ViewBag.FacetName = token.Facet.Type.Name;
            this.ViewBag.ViewDefinitionName = token.FacetView.Key;
            // Rendered with the Facet as model, like OverviewPage.
            return this.PartialView(token.Facet);
        }

        // Called to swap element from Grid; One element can be moved up or down each time.
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        [UserInRole(Role.Administrator)]
        public ActionResult Move(MoveAction moveAction, FacetViewSelection selection)
        {
            OperationResult result = new OperationResult();
            // Without a data source there is nothing to move, so a Warning is returned instead of
            // an error.
            if (selection.FacetView.DataSource == null)
            {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Warning).AppendLine(Resources.No_element_id_was_given_so_the_element_could_not_be_moved), Role.Viewer);
            }

            var container = selection.FacetView.DataSource.GetProxy(selection);
            // CanMove is checked first; when it is false the data source is not touched and an
            // Error result is returned.
            if (selection.FacetView.DataSource.CanMove(selection.Token, container, moveAction))
            {
                IEnumerable<string> reselect;
                string scrollToKey;
                // Move reports the keys to reselect and the key to scroll to, which are sent back
                // together as one object.
                selection.FacetView.DataSource.Move(selection.Token, container, moveAction, out reselect, out scrollToKey);

                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Reselect), new { reselect, scrollToKey }, selection.Token);
            }
            else
            {
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error).AppendLine(Resources.There_was_an_error_on_moving_element), Role.Viewer);
            }
        }

        // Called to retrive overview partial-view from token
        [OutputCache(Location = OutputCacheLocation.Client, Duration = 1 * 60 * 60 * 24, VaryByParam = "id;data;compilationId", VaryByCustom = "LoggedUserNameAndRole")]
        public ActionResult OverviewPage(ContextToken token)
        {
            this.ViewBag.FacetName = token.Facet.Type.Name;
            this.ViewBag.ViewDefinitionName = token.FacetView.Key;
            return this.PartialView(token.Facet);
        }

        // Called to retrieve view from token
        public ActionResult Print(ContextToken token, string scopeKey, string renderMode, bool fitToPage = false)
        {
            this.ViewBag.FacetName = token.Facet.Type.Name;
            this.ViewBag.FacetViewKey = token.FacetView.Key;
            // Interpolation turns the view type into text, giving an empty string if it is null.
            this.ViewBag.FacetViewType = $"{token.FacetView.Type}";
            this.ViewBag.ScopeKey = scopeKey;
            this.ViewBag.RenderMode = renderMode;
            // fitToPage is passed as the string "True" or "False".
            this.ViewBag.FitToPage = fitToPage.ToString();

            // No model is passed; the print view reads everything from ViewBag.
            return this.View();
        }
    }
}
