/*
 * Serves a facet view's list data, item count, single-element values, diagram and frame partial
 * views, and redirects to an element. Data resolves a proxy from a base context key or from the
 * selection. It then loads root proxies with paging, sorting and filtering, and returns hidden
 * columns, breadcrumb, rows and paging info as JSON. It checks for a disconnected client between
 * steps and returns an Aborted result if so. FindCurrentElement calls GoToCurrentElement for the
 * current view, then for the orphans view and the expired view. GoToCurrentElement tries the
 * current role before Viewer, and the selection before its version or context key.
 */
#region -   using directives   -
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces.Filters;
#endregion

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    #region -   class :: FacetController   -

    /// <summary>
    /// FacetController provides functionality for communicating with Facet View.
    /// </summary>
    public partial class FacetController : Controller {

        #region -   Actions   -

        #region -   Data   -
        /// <summary>
        /// Action returns data for list.
        /// </summary>
        /// <returns>Json format of data.</returns>
        [HttpPost]
        [ValidateInput(true)]
        [OutputCache(CacheProfile = "NoCache")]
        [Compression]
        public ActionResult Data(
            FacetViewSelection selection,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filtering,
            string baseContextKey) {

            // One result object serves every exit: early exits mark it Aborted and serialize with
            // Role.Editor, and the last exit marks it Success and serializes the data with the
            // token.
            var result = new OperationResult();
            var dataSource = selection?.FacetView?.DataSource;
            // A null selection, FacetView or DataSource all land here because the ?. chain yields
            // null; this action throws, while Element returns Error JSON instead.
            if (dataSource == null) {
                throw new ParameterException("dataSource", "Data");
            }

            // This check repeats after each costly step, so work stops as soon as the client is
            // gone and an Aborted result is returned instead of data.
            if (HasClientDisconnected) {
                return OperationResultUtility.SetType(result,
                    OperationResultType.Aborted)
                    .SerializeToJson(Role.Editor);
            }

            // The returned value is sent unchanged as "configuration" in the response.
            var hiddenColumnNames = GetClientItemProperties(selection, sorting);

            if (HasClientDisconnected) {
                return OperationResultUtility.SetType(result,
                    OperationResultType.Aborted)
                    .SerializeToJson(Role.Editor);
            }

            // A non-empty baseContextKey takes precedence and looks the proxy up by token and that
            // key; a null or empty key skips the lookup.
            var baseProxy = !String.IsNullOrEmpty(baseContextKey) ?
                    dataSource.GetProxy(selection.Token, baseContextKey) :
                    null;
            if (HasClientDisconnected) {
                return OperationResultUtility.SetType(result,
                    OperationResultType.Aborted)
                    .SerializeToJson(Role.Editor);
            }

            // The selection-based lookup runs only when the base lookup was skipped or returned
            // null; proxy can still be null here, and the breadcrumb below handles that.
            var proxy = baseProxy ?? dataSource.GetProxy(selection);
            if (HasClientDisconnected) {
                return OperationResultUtility.SetType(result,
                    OperationResultType.Aborted)
                    .SerializeToJson(Role.Editor);
            }

            // paging is read only after this call, so any values set on it during the call are
            // what the response reports.
            var proxies = selection.FacetView.DataSource
                .GetRootProxies(selection.Token, proxy, paging, sorting, filtering);
            if (HasClientDisconnected) {
                return OperationResultUtility.SetType(result,
                    OperationResultType.Aborted)
                    .SerializeToJson(Role.Editor);
            }

            // The member names form the JSON contract and "breadcrump" is spelled as the client
            // expects. With null paging, page and morePages are null and totalCount is 0. The list
            // Select is deferred, so GetValues runs during serialization, after the last
            // disconnect check.
            var data = new {
                configuration = hiddenColumnNames,
                breadcrump = proxy != null ?
                    selection.FacetView.DataSource.GetRootPath(selection.Token, proxy).Select(p => p.Id) :
                    Enumerable.Empty<string>(),
                list = proxies.Select(p => (IDictionary<string, object>)selection.FacetView.DataSource.GetValues(selection.Token, p)),
                page = paging?.Page,
                morePages = paging?.HasProbablyMorePages,
                totalCount = paging?.TotalCount ?? 0,
                pageSize = selection.Token.User.GetListPageSize(selection.Token.Context)
            };

            // Last chance to abort before the rows are built and serialized.
            if (HasClientDisconnected) {
                return OperationResultUtility.SetType(result,
                    OperationResultType.Aborted)
                    .SerializeToJson(Role.Editor);
            }

            var serialized = OperationResultUtility.SetType(result, OperationResultType.Success)
                .SerializeToJson(data, selection.Token);
            return serialized;
        }
        #endregion

        #region -   Count   -
        /// <summary>
        /// Returns count in format "{0}" or "{0} ({1})".
        /// </summary>
        /// <param name="selection">Selection.</param>
        /// <returns>Text.</returns>
        [HttpGet]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult DataCountText(FacetViewSelection selection) {
            // selection is dereferenced here without a null check, unlike the ?. chain on the next
            // line; a null display name shows as "...".
            var label = selection
                .FacetView
                .GetLocalizedDisplayName(selection.Token.Context.Storage, null, CultureVariant.Standard)
                ?? "...";
            // Any null in the chain gives a count of 0; GetCount is called with null as its second
            // argument.
            var count = selection?.FacetView?.DataSource?.GetCount(selection.Token, null) ?? 0;
            var result = OperationResultUtility.SetType(new OperationResult(), OperationResultType.Success);
            // A zero count shows only the label, e.g. "Orders"; a count of 12 gives "Orders (12)".
            if (count == 0) {
                result.AppendFormat(label);
            }
            else {
                result.AppendFormat("{0} ({1})", label, count);
            }
            return result.SerializeToJson(selection.Token, Role.Editor);
        }
        #endregion

        #region -   Diagram   -
        /// <summary>
        /// Returns diagram.
        /// </summary>
        /// <param name="token">Token.</param>
        /// <returns>Diagram.</returns>
        [OutputCache(Duration = 86400, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.Server)]
        public ActionResult Diagram(ContextToken token) {
            // The server caches this view for 86400 seconds (one day) per parameter combination;
            // the partial view reads these ViewBag values.
            ViewBag.FacetName = token.Facet.Type.Name;
            ViewBag.ViewDefinitionName = token.FacetView.Key;
            ViewBag.HideToolbar = token.FacetView.HideToolbar;
            ViewBag.FacetGroupKey = token.Facet.Type.GroupKey;
            return PartialView(token.Facet);
        }
        #endregion

        #region -   DiagramEditor   -
        /// <summary>
        /// Returns diagram editor.
        /// </summary>
        /// <param name="token">Token.</param>
        /// <returns>Diagram.</returns>
        public ActionResult DiagramEditor(ContextToken token) {
            // Sets only name and view key; unlike Diagram, this action has no output cache and no
            // toolbar or group key values.
            ViewBag.FacetName = token.Facet.Type.Name;
            ViewBag.ViewDefinitionName = token.FacetView.Key;
            return PartialView(token.Facet);
        }
        #endregion

        #region -   Element   -
        /// <summary>
        /// Action returns data for element form.
        /// </summary>
        /// <returns>Json format of data.</returns>
        [HttpPost]
        [ValidateInput(true)]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Element(FacetViewSelection selection) {
            var result = new OperationResult();
            var dataSource = selection?.FacetView?.DataSource;
            if (dataSource == null) {
                // A missing data source returns Error JSON rather than throwing, unlike Data.
                return OperationResultUtility.SetType(result, OperationResultType.Error)
                    .SerializeToJson(Role.Editor);
            }
            // For SelectionTreeList and List views a fixed group name is passed to GetValues,
            // otherwise null; the values are cast to a dictionary and wrapped with YieldThis
            // before serialization.
            var proxy = dataSource.GetProxy(selection);
            return OperationResultUtility.SetType(result, OperationResultType.Success)
                .SerializeToJson(((IDictionary<string, object>)dataSource.GetValues(selection.Token, proxy,
                    selection.FacetView.Type.In(FacetViewType.SelectionTreeList, FacetViewType.List) ? "Intended unavailable group name" : null,
                    true)).YieldThis(), selection.Token);
        }
        #endregion

        #region -   ExternalFrame   -
        /// <summary>
        /// Returns external frame.
        /// </summary>
        /// <param name="token">Token.</param>
        /// <returns>ExternalFrame.</returns>
        [OutputCache(Duration = 86400, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.Server)]
        public ActionResult ExternalFrame(ContextToken token) {
            // Cached on the server for one day per parameter combination, like Diagram.
            ViewBag.FacetName = token.Facet.Type.Name;
            ViewBag.ViewDefinitionName = token.FacetView.Key;
            return PartialView(token.Facet);
        }
        #endregion

        #region -   FindCurrentElement   -
        /// <summary>
        /// Find current element.
        /// </summary>
        /// <returns>Redirect result if current element was found in any view, otherwise an HttpNotFound() result.</returns>
        public ActionResult FindCurrentElement(FacetViewSelection selection) {

            // The first attempt uses the selection exactly as given; only a RedirectResult counts
            // as a hit, so HttpNotFound falls through.
            var redirectResult = GoToCurrentElement(selection);
            if (redirectResult is RedirectResult) {
                return redirectResult;
            }

            // The orphans view is tried only when it exists and its key differs, ignoring case,
            // from the current view's key, so the same lookup is not repeated.
            if (String.Compare(selection.FacetView?.Key, selection.Facet.Type.OrphansView?.Key,
                true) != 0 &&
                selection.Facet.Type.OrphansView != null) {

                // A token is built for the orphans view, and the selection is copied with that
                // token.
                var token = ContextToken.CreateOrphanedViewContextToken(selection.Token);
                var selectionOrphan = selection.WithContextToken(token);

                redirectResult = GoToCurrentElement(selectionOrphan);
                if (redirectResult is RedirectResult) {
                    return redirectResult;
                }
            }

            // The same fallback for the expired view: it is skipped when absent or when it is
            // already the current view.
            if (String.Compare(selection.FacetView?.Key, selection.Facet.Type.ExpiredView?.Key, true) != 0 &&
                selection.Facet.Type.ExpiredView != null) {

                var token = ContextToken.CreateExpiredViewContextToken(selection.Token);
                var selectionExpired = selection.WithContextToken(token);

                redirectResult = GoToCurrentElement(selectionExpired);
                if (redirectResult is RedirectResult) {
                    return redirectResult;
                }
            }

            // Reached only when no lookup in any of the views found the element.
            return HttpNotFound();
        }
        #endregion

        #region -   GetRequestInfo   -
        /// <summary>
        /// Provides request information.
        /// </summary>
        /// <returns>Request information.</returns>
        public ActionResult GetRequestInfo(string requestKey, FacetViewSelection selection) {
            // The info is computed with WebApplication.CurrentRole, but serialized with the role
            // on the selection's token; selection is not null-checked.
            return ((OperationResult)WebRequestUtility.GetRequestInfo(selection, requestKey, WebApplication.CurrentRole))
                .SerializeToJson(selection.Token.Role);
        }
        #endregion

        #region -   GetWidgetData  -
        /// <summary>
        /// Returns data for widget.
        /// </summary>
        /// <returns>Data for widget.</returns>
        [HttpGet]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult GetWidgetData(
            FacetViewSelection selection,
            string widgetKey) {
            // Unlike Data, a null selection is caught explicitly here before any dereference.
            if (selection == null) {
                throw new ParameterException("selection", "GetWidgetData");
            }
            // The widget behaviour's result is cast to a data result and always marked Success
            // before serialization.
            return ((OperationResult)((OperationDataResult<object>)selection.Token.Context.Behaviours.WidgetBehaviour
                .GetWidgetData(widgetKey, selection))
                .SetType(OperationResultType.Success))
                .SerializeToJson(selection.Token, Role.Editor);
        }
        #endregion

        #region -   GoToCurrentElement   -
        /// <summary>
        /// Go to current element.
        /// </summary>
        /// <returns>Redirect result.</returns>
        public ActionResult GoToCurrentElement(FacetViewSelection selection) {
            // The URL is the Index action with facet name, lower-cased role and "html" extension,
            // plus a hash route. For view "List", context "c1", null version and selection "s3",
            // the hash is "#/goto/List/c1//s3", because a null concatenates as empty.
            string redirect(FacetViewSelection s) => Url.Action("Index", new { facet = s.Facet.Type.Name, role = s.Token.Role.ToString().ToLower(), extension = "html" }) +
                   "#/goto/" + s.Token.FacetView.Key +
                   "/" + s.ContextKey +
                   "/" + s.VersionKey +
                   "/" + s.SelectionKey;

            // There are four attempts in order: the selection in its own role, the same in Viewer
            // role, then by version or context key in each role; each redirect uses the selection
            // whose lookup succeeded, so the URL's role matches.
            var proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            if (proxy != null) {
                return Redirect(redirect(selection));
            }

            // This token is the current token re-created for Viewer; the selection copy below
            // keeps every key and the route data.
            var end = ContextToken.CreateContextToken(selection.Token, Role.Viewer);
            var selectionViewer = new FacetViewSelection(end, selection.ContextKey, selection.SelectionKey, selection.VariantKey, selection.VersionKey, selection.SelectionKeys, selection.RouteData);

            proxy = end.FacetView.DataSource.GetProxy(selectionViewer);
            if (proxy != null) {
                return Redirect(redirect(selectionViewer));
            }

            // VersionKey is preferred when present; otherwise the lookup falls back to ContextKey.
            proxy = selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (proxy != null) {
                return Redirect(redirect(selection));
            }

            proxy = end.FacetView.DataSource.GetProxy(selectionViewer.Token, selectionViewer.VersionKey ?? selectionViewer.ContextKey);
            if (proxy != null) {
                return Redirect(redirect(selectionViewer));
            }

            // No lookup in either role found a proxy.
            return HttpNotFound();
        }
        #endregion

        #region -   GoToElement   -
        /// <summary>
        /// Go to specified element.
        /// </summary>
        /// <returns>Redirect result.</returns>
        public RedirectResult GoToElement(string facet, string facetView, string contextKey, string versionKey, string selectionKey) {
            // No lookup or role is involved; the route segments are concatenated exactly as passed
            // in, and null parameters become empty segments.
            var redirectUrl = Url.Action("Index", new { facet, extension = "html" }) +
                   "#/goto/" + facetView +
                   "/" + contextKey +
                   "/" + versionKey +
                   "/" + selectionKey;
            return Redirect(redirectUrl);
        }
        #endregion

        #endregion
    }
    #endregion

}
