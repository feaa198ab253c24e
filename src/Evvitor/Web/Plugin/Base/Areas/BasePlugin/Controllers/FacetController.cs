/*
 * Serves the facet parts of a page as MVC actions: partial views for blank, breadcrumb and
 * combined facet views, plus JSON endpoints that move an item to a new parent, list an item's
 * children and recompile the context configuration. Each action reads what it needs from the
 * ContextToken or FacetViewSelection that model binding supplies, and the data source on the
 * selection's facet view does the item work. Session state is read-only for the controller, so
 * these requests can run side by side but cannot write session values. The private helpers are
 * standalone and keep no shared state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Web.UI;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
using System.Xml.XPath;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Helpers;
using IOPath = System.IO.Path;
using Task = System.Threading.Tasks.Task;
using Path = System.IO.Path;
using UnicodeEncoding = System.Text.UnicodeEncoding;



namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    [SessionState(SessionStateBehavior.ReadOnly)]
    public partial class FacetController : Controller
    {
        /// <summary>
        /// False when there is no Response, so callers can check it outside a live request.
        /// </summary>
        private bool HasClientDisconnected => Response?.ClientDisconnectedToken.IsCancellationRequested ?? false;

        /// <summary>
        /// Returns the same dictionary it was given, adding the proxy's invariant-culture value for
        /// attributeType only when that key is missing. For example, with values holding "Name", a
        /// call for "Name" leaves it as it is. A null proxy, a null dictionary or a blank type also
        /// returns it unchanged.
        /// </summary>
        private static IDictionary<string, object> EnsureAttribute(ProxyBase proxy, string attributeType, IDictionary<string, object> values)
        {
            if (proxy == null || values == null || String.IsNullOrWhiteSpace(attributeType) || values.ContainsKey(attributeType))
                return values;

            values.Add(attributeType, proxy.GetAttributeValue(attributeType, CultureInfo.InvariantCulture));
            return values;
        }

        /// <summary>
        /// Builds a map from layout key to render model for the layouts the facet's elements can
        /// use, keeping the order in which they are found.
        /// </summary>
        private static Dictionary<string, SwitchDiagramRenderModel> GetAvailableRenderers(ContextToken token, FacetType facetType)
        {
            var ret = new Dictionary<string, SwitchDiagramRenderModel>();

            var layoutConfig = token.Context.LayoutConfig;

            // Collects every layout that the layout configuration names for the entity types the
            // element types of the facet map to. DistinctBy keeps the first reference per
            // layout key, so a layout used by several elements yields one entry.
            var byKeyUniqueRefsForElementsInFacet = facetType.OrderedElementTypes
                   .SelectMany(e => e.OrderedMappings)
                   .Select(mapping => layoutConfig.Types.GetValue(mapping.EntityTypeString))
                   .ExcludeNullValues()
                   .SelectMany(layoutType => layoutType.OrderedLayouts)
                   .DistinctBy(lr => lr.Key);

            foreach (var layoutRef in byKeyUniqueRefsForElementsInFacet)
            {
                // The reference gives only the key; the full layout definition comes from the
                // configuration's Layouts collection.
                var layout = layoutConfig.Layouts[layoutRef.Key];
                // The indexer assigns rather than adds, so an equal layout key would replace the
                // earlier entry instead of throwing.
                ret[layout.Key] = new SwitchDiagramRenderModel(layoutRef, layout, token);
            }

            return ret;
        }


        /// <summary>
        /// A lazy iterator: nothing is read from the data source until the result is enumerated,
        /// and a null selection gives an empty sequence.
        /// </summary>
        private static IEnumerable<object> GetClientItemProperties(FacetViewSelection selection, IEnumerable<OrderByAttribute> sorting = null)
        {
            if (selection == null) yield break;

            foreach (var item in selection.FacetView.DataSource.GetValues(selection))
                yield return item;
        }

        #region Actions



        public ActionResult Blank(ContextToken token)
        {
            return PartialView(token.FacetView);
        }

        public ActionResult Breadcrumb(ContextToken token)
        {
            ViewBag.FacetName = token.Facet.Type.Name;
            ViewBag.ViewDefinitionName = token.FacetView.Key;
            return PartialView(token.FacetView);
        }


        [OutputCache(CacheProfile = "NoCache"), HttpPost]
        public ActionResult ChangeParent(FacetViewSelection selection)
        {
            var result = new OperationResult();

            var dataSource = selection?.FacetView?.DataSource;

            // With no data source, neither the proxy nor the new parent can be resolved, so the
            // request ends with an Error result.
            if (dataSource == null)
                return OperationResultUtility.SetType(result, OperationResultType.Error).SerializeToJson(Role.Unknown);


            var proxy = dataSource.GetProxy(selection);
            // The selection key names the new parent, which is built in the same context as the
            // moved item.
            var newParent = ProxyBase.Create(proxy.Context, selection.SelectionKey);

            // The data source decides whether the move is allowed. When it is not, nothing changes
            // and the reply carries the could-not-be-performed message.
            if (dataSource.CanChangeParent(selection.Token, proxy))
            {
                dataSource.ChangeParent(selection.Token, proxy, newParent);
                return OperationResultUtility.SetType(result, OperationResultType.Success).SerializeToJson(Role.Unknown);
            }
            else
                return OperationResultUtility.SetType(result, OperationResultType.Success).AppendLine(Evvitor.Base.Resources.OpResult_ActionCouldNotBePerformed).SerializeToJson(Role.Unknown);
        }


        [Compression]
        [HttpPost
        , OutputCache(CacheProfile = "NoCache")
        , ValidateInput(true)]
        public ActionResult Children(FacetViewSelection selection)
        {
            var result = new OperationResult();
            var proxy = selection.FacetView?.DataSource?.GetProxy(selection);
            // If the item cannot be resolved, no children are requested and children stays null.
            var children = proxy == null ? null : selection.FacetView?.DataSource?.GetProxies(selection.Token, proxy);
            // Each child is turned into its value dictionary while the result is serialized, since
            // Select is lazy.
            if (children != null)
                return OperationResultUtility.SetType(result, OperationResultType.Success).SerializeToJson(children.Select(c => selection.FacetView.DataSource.GetValues(selection.Token, c)), selection.Token);
            else
                return OperationResultUtility.SetType(result, OperationResultType.Success).SerializeToJson(Enumerable.Empty<IDictionary<string, object>>(), selection.Token);
        }

        /// <summary>
        /// Renders the token's facet view as a combined view and passes the token's role to the view.
        /// </summary>
        /// <param name="token">ContextToken which is accompanying the request. With token.FacetView set to a CombinedFacetView.</param>
        /// <returns>PartialView of the CombinedFacetView, or HttpNotFound when the facet view is not combined.</returns>

        [OutputCache(Duration = 86400, VaryByParam = "id;data;compilationId", VaryByCustom = "LoggedUserNameAndRole", Location = OutputCacheLocation.Server)]
        public ActionResult CombinedView(ContextToken token)
        {
            // The ViewBag values are set before the type check, so they are in place on every path
            // that renders the view.
            ViewBag.FacetName = token.Facet.Type.Name;
            ViewBag.ViewDefinitionName = token.FacetView.Key;
            ViewBag.Data = token.Role;
            if (!(token.FacetView is CombinedFacetView facetView)) return HttpNotFound();

            return PartialView(facetView);
        }


        [OutputCache(CacheProfile = "NoCache"), HttpPost]
        public ActionResult Compile(ContextToken token)
        {
            var result = new OperationResult();
            // Compiles the configuration before reading its CompilationId, so the reply holds the
            // id from this compilation.
            token.Context.Compile();
            return OperationResultUtility.SetType(result, OperationResultType.Success).SerializeToJson(token.Context.Configuration.CompilationId, token);
        }


        #endregion
    }
}
