namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;
    using System.Web.SessionState;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.FrameworkServices.Web;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Storage.StorageCreation;
    using Evvitor.Base.Rendering;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Base.WebUtilities.Security;
    using Evvitor.Web.Helpers;
    using Evvitor.Web.Interfaces;
    using Evvitor.Web.Interfaces.Filters;
    using Evvitor.Web.Models.Menu;
    using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;

    [SessionState(SessionStateBehavior.ReadOnly)]
    public class DialogsController : Controller {
        #region Public Methods and Operators

        /// <summary>
        ///     Shows the CopyLink form
        /// </summary>
        /// <returns>
        ///     The partial HTML view
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult CopyLink() {
            return this.PartialView();
        }

        /// <summary>
        ///     Creates a perma link
        /// </summary>
        /// <param name="selection">
        ///     The selection information.
        /// </param>
        /// <returns>
        ///     Returns a JSON formatted result
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult CreatePermaLink(FacetViewSelection selection) {
            if (selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey) == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(new OperationDataResult<string>(null, OperationResultType.Error), selection.Token);
            }

            var entity = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, selection.ContextKey);

            var properties = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, "AVTX_LINK_TO_CONTAINER");

            if (properties == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(new OperationDataResult<string>(null, OperationResultType.Error), selection.Token);
            }

            return WebTypeDescriptorHelpers.SerializeToJson(new OperationDataResult<string>(PermaLinkUtility.GetOrCreatePermaLink(selection.Token.Context, properties).GetPermaLinkUrlString(), OperationResultType.Success), selection.Token);
        }

        /// <summary>
        ///     Creates a perma link. The user has to select at least one container in a grid.
        /// </summary>
        /// <param name="selection">
        ///     The selection information.
        /// </param>
        /// <returns>
        ///     Returns a JSON formatted result
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult CreatePermaLinkForSelectionKey(FacetViewSelection selection) {
            if (string.IsNullOrEmpty(selection.SelectionKey)) {
                return WebTypeDescriptorHelpers.SerializeToJson(new OperationResult(OperationResultType.Error), selection.Token);
            }

            var entity = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, selection.ContextKey);

            var properties = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, "AVTX_LINK_TO_SELECTION");

            if (properties == null) {
                return WebTypeDescriptorHelpers.SerializeToJson(new OperationDataResult<string>(null, OperationResultType.Error), selection.Token);
            }

            return WebTypeDescriptorHelpers.SerializeToJson(new OperationDataResult<string>(PermaLinkUtility.GetOrCreatePermaLink(selection.Token.Context, properties).GetPermaLinkUrlString(), OperationResultType.Success), selection.Token);
        }

        /// <summary>
        ///     Show a dialog depending on the current dialog template environment. This method requires a valid FacetView and
        ///     Facet.
        /// </summary>
        /// <param name="id">
        ///     The content ID.
        /// </param>
        /// <param name="render">
        ///     The property rendering environment.
        /// </param>
        /// <param name="validatedFacet">
        ///     The Facet.
        /// </param>
        /// <param name="validatedFacetView">
        ///     The FacetView.
        /// </param>
        /// <returns>
        ///     The partial HTML view based on the rendering environment.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        [CheckCurrentFacetView("render")]
        public ActionResult DialogTemplate(string id, string render, Facet validatedFacet, FacetView validatedFacetView) {
            this.ViewBag.FacetName = validatedFacet.Type.Name;
            this.ViewBag.ViewDefinitionName = render;

            return this.PartialView();
        }

        /// <summary>
        ///     Creates a lists of all available exports in the output folder.
        /// </summary>
        /// <param name="outputFolder">
        ///     The path of the output folder.
        /// </param>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Downloads(string outputFolder) {
            var path = "~/" + outputFolder;
            // Only a folder inside the downloads folder, where the runs leave their output, is listed.
            if (!PluginController.IsWithinFolder(this.Server.MapPath("~/downloads"), this.Server.MapPath(path))) {
                return this.HttpNotFound();
            }
            var directory = new System.IO.DirectoryInfo(this.Server.MapPath(path));
            var files = directory.GetFiles("*.*");
            var filesList = new List<Tuple<string, string>>();

            foreach (var file in files) {
                var fileName = new Uri(this.Request.Url, this.Url.Content(path + "/" + file.Name)).AbsoluteUri;
                var filesTuple = Tuple.Create(file.Name, fileName);

                filesList.Add(filesTuple);
            }

            return this.PartialView(filesList);
        }

        /// <summary>
        ///     Shows the URL of an external service. Used for Shortener and QR code.
        /// </summary>
        /// <param name="id">
        ///     The menu item ID.
        /// </param>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult ExternalUrl(string id) {
            var filters = WebApplication.Current.StorageContext.GetFilters(this.ControllerContext.GetFilters());

            var item = WebApplication.ContextService.Current.Navigation.GetMenuItems(MenuItemLocation.Toolbar, filters, WebApplication.ContextService.Current).FirstOrDefault(x => x.Key == id);

            if (item != null) {
                return this.PartialView(new MenuItemModel(this.ControllerContext, item, filters, WebApplication.Current.StorageContext));
            }

            return null;
        }

        /// <summary>
        ///     Create the dropdown for the FacetViewSwitch.
        /// </summary>
        /// <param name="token">
        ///     The ContextToken.
        /// </param>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult FacetViewDropdown(ContextToken token) {
            if (token == null) {
                return null;
            }

            return this.PartialView(new FacetViewDropdownModel(token));
        }

        /// <summary>
        ///     Shows the InsertDialog.
        /// </summary>
        /// <param name="selection">
        ///     The facetview selection.
        /// </param>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Insert(FacetViewSelection selection) {
            var releaseBehaviourBase = selection?.Token?.Context?.Behaviours?.ReleaseBehaviour;
            if (selection == null || releaseBehaviourBase == null) {
                return this.PartialView();
            }

            var versionKey = !string.IsNullOrWhiteSpace(selection.VersionKey) && !selection.ContextKey.Equals(selection.VersionKey) ? selection.VersionKey : selection.ContextKey;

            var proxy = selection.FacetView?.DataSource?.GetProxy(selection.Token, versionKey);

            if (proxy == null) {
                return this.PartialView();
            }

            var diagram = proxy.GetMappedDiagram();
            if (diagram == null || diagram.GetReadOnlyCollectionContext().HasFlag(ReadOnlyCollectionContext.All)) {
                return this.PartialView();
            }

            selection.FacetView.DataSource.GetInsertableStaticTypes(selection.Token).TryGetValue(diagram.Type, out var types);

            Tuple<IEnumerable<IType>, FacetViewSelection> tuple = Tuple.Create(types ?? Enumerable.Empty<IType>(), selection);

            return this.PartialView(tuple);
        }

        /// <summary>
        ///     Shows the LinkDialog.
        /// </summary>
        /// <param name="validatedUser">
        ///     The validated user.
        /// </param>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        [CheckCurrentUser]
        public ActionResult LinkDialog(EvvitorPrincipal validatedUser) {
            return this.PartialView(new LinkDialogModel(validatedUser));
        }

        /// <summary>
        ///     Shows the PropertyGrid.
        /// </summary>
        /// <param name="id">
        ///     The menu item ID.
        /// </param>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult PropertyGrid(string id) {
            var filters = WebApplication.Current.StorageContext.GetFilters(this.ControllerContext.GetFilters());

            var item = WebApplication.ContextService.Current.Navigation.GetMenuItems(MenuItemLocation.Toolbar, filters, WebApplication.ContextService.Current).FirstOrDefault(x => x.Key == id);

            if (item != null) {
                return this.PartialView(new MenuItemModel(this.ControllerContext, item, filters, WebApplication.Current.StorageContext));
            }

            return null;
        }

        /// <summary>
        ///     The select dialog prototype.
        /// </summary>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Storages() {
            IContext baseContext = (WebApplication.Current.StorageContext as ContextBase).BaseContext;
            if (baseContext == null || !baseContext.IsValid) {
                return this.PartialView(Enumerable.Empty<StorageMetaData>().OrderBy(x => 1));
            }

            var metaData = StorageMetaData.Get(baseContext).Where(x => x.IsCreated).OrderBy(x => x.GetDisplayName(null));

            return this.PartialView(metaData);
        }

        /// <summary>
        ///     Shows the UserInformation dialog.
        /// </summary>
        /// <param name="id">
        ///     The ID.
        /// </param>
        /// <param name="userKey">
        ///     The user key.
        /// </param>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult UserInformation(string id, string userKey = null) {
            Type modelType = null;

            if (this.Url.RequestContext.RouteData.Values.ContainsKey("modelType")) {
                modelType = this.Url.RequestContext.RouteData.Values["modelType"] as Type;
            }

            var controllerContext = this.ControllerContext.IsChildAction ? this.ControllerContext.ParentActionViewContext : this.ControllerContext;
            var menuItems = MenuHelpers.GetMenuItems(controllerContext, MenuItemLocations.UserDialog, modelType,  null);

            var user = (this.HttpContext.User as IEvvitorPrincipal)?.User;
            if (userKey != null) {
                user = WebApplication.Current.StorageContext.Storage.LoadByOriginKey<IUser>(userKey);

                return this.PartialView(new UserInformationModel(user, controllerContext, menuItems, false));
            }

            return this.PartialView(new UserInformationModel(user, controllerContext, menuItems, true));
        }

        /// <summary>
        ///     Shows the Zoom form
        /// </summary>
        /// <returns>
        ///     The partial HTML view.
        /// </returns>
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Zoom() {
            return this.PartialView();
        }
        #endregion
    }
}
