/*
 * Handles the diagram editor's web requests: adding shapes (alone, between two shapes, or before
 * or after one), connecting shapes, reordering lanes, swapping the display order of two shapes,
 * searching processes by name, listing editor candidates and serving shape-type icons. Most
 * editing actions follow one path. They resolve the diagram's proxy through the facet view data
 * source and reject read-only proxies. They then change storage inside a TransactionScope and call
 * UpdateStructureZIndices to recompute z-order and build the view-content result. Finally they
 * render the diagram through a DiagramController, commit and return the result as JSON. Failures
 * are reported as a serialized OperationResult carrying a localized message, not as HTTP errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Web.UI;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Rendering;
using static Evvitor.Base.Resources;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
using static Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models.DiagramEditorCandidates;
using Evvitor.Web.Interfaces.Filters;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    /// <summary>
    /// StorageController
    /// </summary>
    [SessionState(SessionStateBehavior.ReadOnly)]
    public class StorageController : Controller
    {
        #region Public Methods and Operators

        /// <summary>
        /// Adds the specified id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="shapeTypeId">The type id.</param>
        /// <param name="render">The render.</param>
        /// <param name="selection">The selection.</param>
        /// <returns>ActionResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpGet]
        public ActionResult Add(string id, string shapeTypeId, string render, FacetViewSelection selection)
        {
            // This result object is only returned for errors; the success path returns the
            // view-content result built by UpdateStructureZIndices.
            var result = new OperationResult();

            // The id, the shape type and the selection are all required; render is accepted but
            // never read in this method.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(shapeTypeId) || selection == null)
            {
                return
                    result.SetType(OperationResultType.Error).SetMessage(LocalizationHelpers.Localize("StorageRequestDataMissing")).SerializeToJson();
            }

            try
            {
                // The id is the origin key of the clicked element, and its proxy is looked up
                // through the token's facet view data source.
                var proxy = selection.Token.FacetView.DataSource.GetProxy(selection.Token, id);
                // A missing proxy means the element cannot be found or is not visible in this
                // view, so nothing is inserted.
                if (proxy == null)
                {
                    return
                        result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                            .SerializeToJson();
                }

                // The permission check runs before the transaction is opened, so a denied request
                // never starts a storage change.
                if (selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
                {
                    return
                        result.SetType(OperationResultType.Error).SetMessage(Modelling_NoEditPermissions)
                            .SerializeToJson();
                }

                // Commit is only reached at the end of the success path; every early return inside
                // this block leaves the scope without calling it.
                using (var transaction = new TransactionScope(selection.Token.Context.Storage))
                {
                    // If the clicked element is not itself mapped to a diagram, the code falls
                    // back to the diagram that contains the element's shape.
                    var diagram = proxy.GetMappedDiagram();
                    if (diagram == null)
                    {
                        // The shape is picked in this order: the primary entity if it is a shape,
                        // else the hierarchical shape, else the defining shape.
                        var shape = proxy.PrimaryEntity as IShape ?? proxy.HierarchicalShape ?? proxy.DefiningShape;
                        if (shape != null)
                        {
                            // A shape without a diagram passes a null origin key here; the null
                            // check that follows then stops the request.
                            proxy = selection.FacetView.DataSource.GetProxy(selection.Token, shape.Diagram?.OriginKey);
                        }

                        if (proxy == null)
                        {
                            return
                                result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                    .SerializeToJson();
                        }

                        // The diagram can still be null after this fallback; it is checked
                        // together with the proxy further down.
                        diagram = proxy.GetMappedDiagram();
                    }

                    // The entity is loaded directly from storage by the same id so that the
                    // release behaviour can decide whether it is an element container.
                    var infoEntity = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, id);
                    // For element containers, the insert target switches from the proxy's entity
                    // to the version entity that applies to the current role and user.
                    var isContainer = selection.Token.Context.Behaviours.ReleaseBehaviour.IsElementContainer(infoEntity);
                    if (isContainer)
                    {
                        var versionDiagram =
                            selection.Token.Context.Behaviours.ReleaseBehaviour.GetVersionEntity(
                                proxy.PrimaryEntity,
                                selection.Token.Role,
                                selection.Token.User) as IDiagram;

                        // The version entity is only used when it is a diagram; it replaces the
                        // proxy, and it replaces the diagram only when no diagram was found
                        // earlier.
                        if (versionDiagram != null)
                        {
                            proxy = selection.FacetView.DataSource.GetProxy(selection.Token, versionDiagram.OriginKey);
                            if (diagram == null)
                            {
                                diagram = versionDiagram;
                            }
                        }
                    }

                    // Both values are needed below: the proxy to receive the insert and the
                    // diagram for the z-index update.
                    if (proxy == null || diagram == null)
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // Inserts a new shape of the requested type into the diagram behind the proxy;
                    // shapeAdded may be null, which the null-conditional below turns into a
                    // selection with no new entity.
                    var shapeAdded = selection.FacetView.DataSource.Insert(selection.Token, proxy, shapeTypeId, null);

                    // Passing true selects the view-content variant used for an added shape, and
                    // the new defining shape becomes the selected key.
                    OperationDataResult<ViewContentActionResult> viewContent = UpdateStructureZIndices(selection, diagram, shapeAdded?.DefiningShape, true);

                    // The diagram is rendered as svg, using the renderMode request value, inside
                    // the transaction and before Commit.
                    var controller = new DiagramController();
                    controller.Diagram(
                        new FacetViewSelection(selection.Token,
                            selection.ContextKey),
                        "svg",
                        Request["renderMode"]);

                    // The changes are committed only after insertion, z-index update and rendering
                    // have all succeeded.
                    transaction.Commit();
                    return viewContent.SerializeToJson();
                }
            }
            catch (Exception ex)
            {
                // On any failure the session entry that holds the last clicked shape id is reset
                // to an empty string.
                HttpContext.Session["LastClickedElementShapeId"] = string.Empty;

                // The exception is logged with the action name, and the generic "shape cannot be
                // added" message is appended to the error result that is returned below.
                LoggingUtility.LogException(ex, exceptionInfo: "An unexpected error has occurred on StorageController.Add method");
                result.SetType(OperationResultType.Error).AppendFormat(OpResult_ShapeCannotBeAdded);
            }

            // Operation result only, when error
            return result.SerializeToJson();
        }

        /// <summary>
        /// Adds a shape between source shape and target shape.
        /// </summary>
        /// <param name="itemdata">The itemdata.</param>
        /// <param name="selection">The selection.</param>
        /// <returns>ActionResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult AddBetween(DiagramEditorCandidate itemdata, FacetViewSelection selection)
        {
            // Splices a new shape into the path between SourceShape and TargetShape and removes
            // any shape that links the two directly.
            var result = new OperationResult();
            if (itemdata == null || selection == null)
            {
                return
                    result.SetType(OperationResultType.Error).SetMessage(LocalizationHelpers.Localize("StorageRequestDataMissing")).SerializeToJson();
            }

            try
            {
                // The whole operation, including the lookups, runs in one transaction; a null
                // itemdata.Diagram throws here and ends in the UnexpectedError response.
                using (var trans = new TransactionScope(selection.Token.Context.Storage))
                {
                    var proxy = selection.FacetView.DataSource.GetProxy(
                        selection.Token, 
                        itemdata.Diagram.OriginKey);

                    if (proxy == null)
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // A read-only diagram is rejected before any insert.
                    if (selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(Modelling_NoEditPermissions)
                                .SerializeToJson();
                    }

                    var diagram = proxy.GetMappedDiagram();
                    if (diagram == null)
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // The new shape is inserted before the endpoints are checked; if a later check
                    // fails, the method returns without calling Commit.
                    var shapeAdded = selection.FacetView.DataSource.Insert(
                        selection.Token,
                        proxy,
                        itemdata.ShapeTypeName,
                        null);

                    if (shapeAdded == null)
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // Both endpoints are required, because the new shape is connected to each of
                    // them.
                    if (itemdata.SourceShape == null || itemdata.TargetShape == null)
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // The new shape is first connected from the source, then to the target; either
                    // Connect returning false aborts the request.
                    if (!this.Connect(itemdata.SourceShape, shapeAdded.HierarchicalShape, diagram))
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    if (!this.Connect(shapeAdded.HierarchicalShape, itemdata.TargetShape, diagram))
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // Predictable picks which neighbour the new shape copies its lane corona
                    // shapes and pool information from: the source when it is Source, otherwise
                    // the target.
                    IShape sourceTargetShape = itemdata.Predictable == DiagramEditorCandidate.PredictableShape.Source ? itemdata.SourceShape: itemdata.TargetShape;
                    ShapeHelper.CopyLaneRelevantCoronaShapes(sourceTargetShape, selection.Token.Context, selection.Token.Role, selection.Token.User, shapeAdded.HierarchicalShape);
                    ShapeHelper.CopyPoolRelevantInfos(sourceTargetShape, selection.Token, shapeAdded);

                    // The z-indices of the target shape's diagram are refreshed here;
                    // UpdateStructureZIndices below refreshes them again for the mapped diagram.
                    StorageUtility.UpdateStructureZIndices(itemdata.TargetShape.Diagram);

                    // Collects the shapes that are neighbours of both the source and the target,
                    // in either direction. For example, a connector that runs from source to
                    // target appears in the source's targets and in the target's sources, so it is
                    // in the intersection and its old direct link is removed.
                    var intersection =
                        itemdata.SourceShape.GetSourceShapes()
                            .Union(itemdata.SourceShape.GetTargetShapes())
                            .Intersect(itemdata.TargetShape.GetSourceShapes().Union(itemdata.TargetShape.GetTargetShapes()))
                            .Distinct();

                    foreach (IShape cxnShape in intersection)
                    {
                        // The connector's item is deleted only when every shape of that item is
                        // this connector, so an item still shown elsewhere keeps its data and only
                        // this shape goes.
                        var itemProxy = cxnShape.Item;
                        if (itemProxy != null &&
                            itemProxy.GetShapes().All(s => s.Equals(cxnShape)))
                        {
                            proxy.Storage.Delete(cxnShape.Item?.PrimaryKey);
                        }

                        // The connecting shape itself is always deleted.
                        proxy.Storage.Delete(cxnShape.PrimaryKey);
                    }

                    // The new hierarchical shape becomes the selected entity in the returned view
                    // content.
                    OperationDataResult<ViewContentActionResult> viewContent = UpdateStructureZIndices(selection, diagram, shapeAdded.HierarchicalShape, true);

                    var controller = new DiagramController();
                    controller.Diagram(
                        new FacetViewSelection(selection.Token,
                            selection.ContextKey),
                        "svg",
                        Request["renderMode"]);

                    trans.Commit();

                    return viewContent.SerializeToJson();
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged and answered with the localized UnexpectedError
                // message.
                LoggingUtility.LogException(ex, exceptionInfo: "An unexpected error has occurred on StorageController.AddBetween method");
                return
                    result.SetType(OperationResultType.Error).AppendFormat(LocalizationHelpers.Localize("UnexpectedError")).SerializeToJson();
            }
        }

        /// <summary>
        /// Adds connection between source and target.
        /// </summary>
        /// <param name="itemdata">The itemdata.</param>
        /// <param name="selection">The selection.</param>
        /// <returns>ActionResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult AddConnection(DiagramEditorCandidate itemdata, FacetViewSelection selection)
        {
            // Connects two existing shapes; unlike the other add actions, it does the lookups and
            // permission check outside the transaction.
            var result = new OperationResult();
            if (itemdata == null || selection == null)
            {
                return
                    result.SetType(OperationResultType.Error).SetMessage(LocalizationHelpers.Localize("StorageRequestDataMissing")).SerializeToJson();
            }

            try
            {
                // A null itemdata.Diagram throws here and ends in the UnexpectedError response.
                var proxy = selection.FacetView.DataSource.GetProxy(
                    selection.Token, 
                    itemdata.Diagram.OriginKey);

                if (proxy == null)
                {
                    return
                        result.SetType(OperationResultType.Error).AppendFormat(OpResult_ShapeCannotBeAdded)
                            .SerializeToJson();
                }

                if (selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
                {
                    return
                        result.SetType(OperationResultType.Error).SetMessage(Modelling_NoEditPermissions)
                            .SerializeToJson();
                }

                // A proxy that does not map to a diagram cannot be connected within it.
                var diagram = proxy.GetMappedDiagram();
                if (diagram == null)
                {
                    return
                        result.SetType(OperationResultType.Error).AppendFormat(OpResult_ShapeCannotBeAdded)
                            .SerializeToJson();
                }

                using (var trans = new TransactionScope(selection.Token.Context.Storage))
                { 
                    IShape arrow;
                    // A connection type qualifies only if it has a mapping for this diagram's type
                    // with at least one shape available in modelling; Direction.Both is passed
                    // here, whereas the private Connect uses the default. The returned flag and
                    // arrow are not read.
                    ShapeUtility.Connect(
                        itemdata.SourceShape,
                        itemdata.TargetShape,
                        out arrow,
                        i => i.DiagramMappings.TryGetValue(diagram.Type, out DiagramMapping map) && map.OrderedShapes.Any(s => s.IsAvailableInModelling),
                        Direction.Both);

                    // The target shape becomes the selected entity in the response.
                    OperationDataResult<ViewContentActionResult> viewContent = UpdateStructureZIndices(selection, diagram, itemdata.TargetShape, true);

                    var controller = new DiagramController();
                    controller.Diagram(
                        new FacetViewSelection(selection.Token,
                            selection.ContextKey),
                        "svg",
                        Request["renderMode"]);

                    trans.Commit();

                    return viewContent.SerializeToJson();
                }
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex, exceptionInfo: "An unexpected error has occurred on StorageController.AddConnection method");
                return
                    result.SetType(OperationResultType.Error).AppendFormat(LocalizationHelpers.Localize("UnexpectedError")).SerializeToJson();
            }
        }

        /// <summary>
        /// Adds a predecessor to the selected shape.
        /// </summary>
        /// <param name="itemdata">The itemdata.</param>
        /// <param name="selection">The selection.</param>
        /// <returns>ActionResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult AddPredecessor(DiagramEditorCandidate itemdata, FacetViewSelection selection)
        {
            // Predecessor mode: the new shape is connected into SourceShape and starts with ZIndex
            // 0.
            return this.AddShape(itemdata, selection, true);
        }

        /// <summary>
        /// Adds a successor to the selected shape.
        /// </summary>
        /// <param name="itemdata">The itemdata.</param>
        /// <param name="selection">The selection.</param>
        /// <returns>ActionResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult AddSuccessor(DiagramEditorCandidate itemdata, FacetViewSelection selection)
        {
            // Successor mode: the new shape is connected out of SourceShape.
            return this.AddShape(itemdata, selection, false);
        }

        /// <summary>
        /// Finds the specified context.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="search">The search for form.</param>
        /// <param name="searchLimit">The search limit.</param>
        /// <returns>JsonResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        [ValidateInput(true)]
        [CheckCurrentContext]
        public JsonResult Find(IContext context, string search, int searchLimit = -1)
        {
            // A blank search text or an invalid context returns a fixed payload in which
            // suggestions is the value true, not an array.
            if (string.IsNullOrWhiteSpace(search) || context == null || !context.IsValid)
            {
                return this.Json(new { found = true, suggestions = true }, JsonRequestBehavior.AllowGet);
            }

            Facet scenarioFacet;
            FacetView defaultfacetView;
            // Searching is limited to the "Processes" facet and its "FullGrid" view; if either is
            // missing, found is false.
            if (!context.Facets.TryGetValue("Processes", out scenarioFacet)
                || !scenarioFacet.Type.FacetViews.TryGetValue("FullGrid", out defaultfacetView))
            {
                return Json(new { found = false }, JsonRequestBehavior.AllowGet);
            }

            // A searchLimit of zero or less, including the default -1, means no paging, so every
            // match is returned.
            Paging paging = searchLimit > 0 ? Paging.Limit(searchLimit) : null;
            // The token carries the current role, the storage's current user, the filters from the
            // context and controller, and the client-disconnect token, so the search can be
            // cancelled when the client disconnects; CancellationToken.None is used when there is
            // no response.
            var scenarioToken = new ContextToken(context, WebApplication.CurrentRole, context.Storage.CurrentUserEntity, scenarioFacet, defaultfacetView,
                                                 ContextUtility.GetFilters(context, ControllerUtility.GetFilters(this.ControllerContext)),
                                                 Response?.ClientDisconnectedToken ?? CancellationToken.None);

            // The naming filters match the search text against the configured ordered index
            // attributes.
            var proxies =
                defaultfacetView.DataSource.GetProxies(
                    scenarioToken,
                    null,
                    paging,
                    null,
                    Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters.FacetViewFilterUtility.CreateOrAddNamingFilters(
                        scenarioToken,
                        context.Configuration.Search.OrderedIndexAttributes,
                        search, null));

            // A second token for the "SingleColumnTree" view is used only to look up each result's
            // parent.
            ContextToken treeToken = ContextToken.CreateFacetViewContextToken(scenarioToken, "SingleColumnTree");

            // Each match becomes an ItemContainer. The parent name falls back to an empty string,
            // so for example a match named Order under a parent named Sales shows "(Sales)", while
            // a match without a parent gets no extra text.
            var itemContainerArray =
                proxies.Select(
                           proxy =>
                           new ItemContainer(
                               proxy.Name,
                               proxy.OriginKey,
                               treeToken.FacetView.DataSource.GetParentProxy(treeToken, proxy)?.Name
                               ?? string.Empty)).ToArray();

            return Json(new { found = true, suggestions = itemContainerArray }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets the candidates.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="render">The rendering method.</param>
        /// <param name="planeInformation">The plane information.</param>
        /// <param name="selection">The selection.</param>
        /// <returns>ActionResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        [EnsureRequestCulture]
        public ActionResult GetCandidates(string id, string render, PlaneInformation planeInformation, FacetViewSelection selection)
        {
            // Returns the editor candidates for the selected element; the id parameter is not
            // read.
            var operationResult = new OperationResult();
            if (selection == null)
            {
                return operationResult.SetType(OperationResultType.Error).
                                       AppendFormat(OpResult_ActionCouldNotBePerformed).
                                       SerializeToJson();
            }
            // A missing rendering method defaults to "VerticalProcess".
            if (string.IsNullOrEmpty(render)) render = "VerticalProcess";

            // The candidates are computed by the DiagramEditorCandidates constructor, using the
            // data culture.
            var candidates = new DiagramEditorCandidates(render, planeInformation, selection, ExternalServices.GetDataCulture());

            // For plane navigation with no candidates, an editable diagram gets a warning asking
            // for a refresh; a read-only one falls through to the empty result.
            if (planeInformation.PlaneType != PlaneTypes.None && candidates.Candidates.IsEmpty())
            {
                // No plane navigation candidates. Let it look readonly and display hint, if there is a way to change it.
                var proxy = selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
                if (!selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
                {
                    return operationResult.SetType(OperationResultType.Warning).
                                           AppendFormat(OpResult_NoSwitchLaneOrderCandidatesTryRefresh).
                                           SerializeToJson();
                }
            }

            // NoChanges is returned with the candidate list serialized as data, even when the list
            // is empty.
            return operationResult.SetType(OperationResultType.NoChanges).SerializeToJson(candidates.Candidates);
        }

        /// <summary>
        /// Icons the specified id.
        /// </summary>
        /// <param name="id">The shape type id.</param>
        /// <returns>The file result.</returns>
        [OutputCache(Duration = 60 * 60 * 24, Location = OutputCacheLocation.Client)]
        [HttpGet]
        public FileResult Icon(string id)
        {
            // The attribute lets the client cache each icon for 60*60*24 = 86400 seconds, so an
            // icon change may not show until that time has passed.
            IShapeType shapeType = null;

            StorageContext storageContext = WebApplication.Current.StorageContext;
            // The shape type is only looked up when the storage context exists and is valid; a
            // blank or unknown id leaves it null.
            if (storageContext != null && storageContext.IsValid)
            {
                shapeType = string.IsNullOrWhiteSpace(id) || !storageContext.Method.ShapeTypes.ContainsKey(id)
                                ? null
                                : storageContext.Method.ShapeTypes[id];
            }

            // The thumbnail bytes are returned as a PNG file.
            return new FileContentResult(shapeType.GetThumbnail(), "image/png");
        }

        /// <summary>
        /// Switchs the lane order to the selected candidate.
        /// </summary>
        /// <param name="itemdata">The itemdata.</param>
        /// <param name="selection">The selection.</param>
        /// <returns>ActionResult.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult SwitchLaneOrder(DiagramEditorCandidate itemdata, FacetViewSelection selection)
        {
            // Moves the selected lane header one position in the diagram's stored lane order; no
            // TransactionScope is opened here.
            var result = new OperationResult();
            if (itemdata == null)
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            if (selection == null)
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            if (itemdata.Diagram == null)
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            // Every failed check gives the same "action could not be performed" error, except the
            // permission check, which reports missing edit rights.
            var diagramProxy = selection.FacetView.DataSource.GetProxy(selection.Token, itemdata.Diagram.OriginKey);
            if (diagramProxy == null)
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            if (selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, diagramProxy))
            {
                return result.SetType(OperationResultType.Error).SetMessage(Modelling_NoEditPermissions).SerializeToJson();
            }
            
            if (string.IsNullOrEmpty(itemdata.Render))
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            // The header ids from the request are needed as a fallback order when the diagram has
            // none stored.
            if (itemdata.PlaneHeaderIds == null || itemdata.PlaneHeaderIds.IsEmpty())
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            // The attribute that stores the plane order depends on the rendering method.
            var orderAttribute = RenderingUtility.GetPlaneOrderAttributeType(itemdata.Render);

            // The stored order is read in the invariant culture and parsed into a sequence of
            // origin keys.
            IEnumerable<string> keys = itemdata.Diagram.GetAttributeValue<string>(orderAttribute, CultureInfo.InvariantCulture)
                                               .GetOriginKeys();

            // A diagram without a stored order takes the header ids from the request as its
            // starting order.
            if (keys.IsEmpty())
            {
                keys = itemdata.PlaneHeaderIds;
            }

            // With only one lane there is no other position to move to.
            if (keys.One())
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }
            
            var updatedKeys = keys.ToList();
            // SelectionKey is the lane being moved; it must be in the order list.
            var index = updatedKeys.IndexOf(selection.SelectionKey);

            if (index == -1)
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            // Up and Left move the lane one place earlier, Down and Right one place later. For
            // keys [A,B,C] with B selected, Down gives index 2, and the remove-then-insert below
            // yields [A,C,B]; Up gives index 0 and yields [B,A,C].
            switch (itemdata.Direction)
            {
                case DiagramEditorCandidate.DiagramEditorDirection.Up:
                case DiagramEditorCandidate.DiagramEditorDirection.Left:
                    index--;
                    break;
                case DiagramEditorCandidate.DiagramEditorDirection.Down:
                case DiagramEditorCandidate.DiagramEditorDirection.Right:
                    index++;
                    break;
                default:
                    return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            // Moving the first lane earlier or the last lane later is rejected instead of wrapping
            // around.
            if (index < 0 || index >= updatedKeys.Count)
            {
                return result.SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
            }

            // After removal the list is one shorter, so inserting at the new index, which can
            // equal the shortened count, places the key at the end.
            updatedKeys.Remove(selection.SelectionKey);
            updatedKeys.Insert(index, selection.SelectionKey);

            // The complete new order is written back to the diagram's order attribute.
            itemdata.Diagram.SetOriginKeys(orderAttribute, updatedKeys);

            // The same selection is passed for both view arguments, and z-indices are not
            // recomputed for this change.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selection.YieldThis(), selection.YieldThis())).SetType(OperationResultType.NoChanges).SerializeToJson();
        }

        /// <summary>
        /// Switches roles to temporarily switch the display position of connected shapes.
        /// </summary>
        /// <param name="itemdata">Candidate information.</param>
        /// <param name="selection">Selection information; used to refer to appropriate context's diagram.</param>
        /// <returns>Json serialized redraw request.</returns>
        [OutputCache(CacheProfile = "NoCache")]
        [HttpPost]
        public ActionResult SwitchPath(DiagramEditorCandidate itemdata, FacetViewSelection selection)
        {
            // Edit rights are only checked when the candidate names a diagram.
            if (itemdata?.Diagram != null)
            {
                var diagramProxy = selection.FacetView.DataSource.GetProxy(selection.Token, itemdata.Diagram.OriginKey);
                if (diagramProxy == null)
                {
                    return new OperationResult().SetType(OperationResultType.Error).AppendFormat(OpResult_ActionCouldNotBePerformed).SerializeToJson();
                }

                if (selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, diagramProxy))
                {
                    return new OperationResult().SetType(OperationResultType.Error).SetMessage(Modelling_NoEditPermissions).SerializeToJson();
                }
            }

            // Swaps the stacking order of two shapes and redraws, all inside a transaction; this
            // method has no try/catch, so exceptions propagate.
            using (var transaction = new TransactionScope(selection.Token.Context.Storage))
            {
                IShape targetShape = itemdata.TargetShape;
                IShape sourceShape = itemdata.SourceShape;

                // The tuple assignment exchanges the two z-indices; for example, source 3 and
                // target 5 become source 5 and target 3.
                if (targetShape != null && sourceShape != null)
                {
                    (sourceShape.ZIndex, targetShape.ZIndex) = (targetShape.ZIndex, sourceShape.ZIndex);
                }

                // z-indices are recomputed after the swap; passing false selects the variant used
                // when no shape was added, and the source shape becomes the selected entity.
                var viewContent = UpdateStructureZIndices(selection, itemdata.Diagram, sourceShape, false);

                // Here the rendering controller is disposed after use.
                using (var controller = new DiagramController())
                {
                    controller.Diagram(
                        new FacetViewSelection(selection.Token,
                            selection.ContextKey),
                        "svg",
                        Request["renderMode"]);
                }

                // Swap, z-index update and rendering are committed together.
                transaction.Commit();

                return viewContent.SerializeToJson();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds the shape.
        /// </summary>
        /// <param name="itemdata">The itemdata.</param>
        /// <param name="selection">The selection.</param>
        /// <param name="predecessor">if set to <c>true</c> [predecessor].</param>
        /// <returns>ActionResult.</returns>
        private ActionResult AddShape(DiagramEditorCandidate itemdata, FacetViewSelection selection, bool predecessor)
        {
            // Shared body of AddPredecessor and AddSuccessor; the flag decides the connection
            // direction and the initial ZIndex.
            var result = new OperationResult();
            if (itemdata == null || selection == null)
            {
                return
                    result.SetType(OperationResultType.Error).SetMessage(LocalizationHelpers.Localize("StorageRequestDataMissing")).SerializeToJson();
            }

            try
            {
                // Everything, including the lookups, runs in one transaction; a null
                // itemdata.Diagram throws here and ends in the UnexpectedError response.
                using (var trans = new TransactionScope(selection.Token.Context.Storage))
                {
                    var proxy = selection.FacetView.DataSource.GetProxy(
                        selection.Token, 
                        itemdata.Diagram.OriginKey);

                    if (proxy == null)
                    {
                        return
                            result.SetType(OperationResultType.Error).AppendFormat(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    if (selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(Modelling_NoEditPermissions)
                                .SerializeToJson();
                    }

                    var diagram = proxy.GetMappedDiagram();
                    if (diagram == null)
                    {
                        return
                            result.SetType(OperationResultType.Error).AppendFormat(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // The new shape type comes from the candidate's ShapeTypeName.
                    var shapeAdded = selection.FacetView.DataSource.Insert(
                        selection.Token,
                        proxy,
                        itemdata.ShapeTypeName,
                        null);

                    // A predecessor starts with ZIndex 0 before UpdateStructureZIndices recomputes
                    // the order.
                    if (predecessor)
                    {
                        shapeAdded.HierarchicalShape.ZIndex = 0;
                    }

                    // A predecessor is connected from the new shape into SourceShape; a successor
                    // is connected from SourceShape to the new shape.
                    if (predecessor)
                    {
                        if (!this.Connect(shapeAdded.HierarchicalShape, itemdata.SourceShape, diagram))
                        {
                            return
                                result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                    .SerializeToJson();
                        }
                    }
                    else if (!this.Connect(itemdata.SourceShape, shapeAdded.HierarchicalShape, diagram))
                    {
                        return
                            result.SetType(OperationResultType.Error).SetMessage(OpResult_ShapeCannotBeAdded)
                                .SerializeToJson();
                    }

                    // copy corona shapes if available
                    ShapeHelper.CopyLaneRelevantCoronaShapes(itemdata.SourceShape, selection.Token.Context, selection.Token.Role, selection.Token.User, shapeAdded.HierarchicalShape);
                    // Pool-related information is copied from SourceShape to the new shape, after
                    // the lane corona shapes.
                    ShapeHelper.CopyPoolRelevantInfos(itemdata.SourceShape, selection.Token, shapeAdded);

                    // The new hierarchical shape becomes the selected entity.
                    OperationDataResult<ViewContentActionResult> viewContent = UpdateStructureZIndices(selection, diagram, shapeAdded.HierarchicalShape, true);

                    var controller = new DiagramController();
                    controller.Diagram(
                        new FacetViewSelection(selection.Token,
                            selection.ContextKey),
                        "svg",
                        Request["renderMode"]);

                    trans.Commit();

                    return viewContent.SerializeToJson();
                }
            }
            catch (Exception ex)
            {
                // The logged message names the public action, derived from the flag.
                LoggingUtility.LogException(ex, exceptionInfo: "An unexpected error has occurred on StorageController." + (predecessor ? "AddPredecessor" : "AddSuccessor") + " method");
                return
                    result.SetType(OperationResultType.Error).AppendFormat(LocalizationHelpers.Localize("UnexpectedError")).SerializeToJson();
            }
        }

        /// <summary>
        /// Connects the specified source shape.
        /// </summary>
        /// <param name="sourceShape">The source shape.</param>
        /// <param name="targetShape">The target shape.</param>
        /// <param name="diagram">The diagram.</param>
        /// <returns>true if [is connected], [the specified source shape]; otherwise, false.</returns>
        private bool Connect(IShape sourceShape, IShape targetShape, IDiagram diagram)
        {
            // Any null argument returns false without calling ShapeUtility, which callers treat as
            // a failed insert.
            if (sourceShape == null)
            {
                return false;
            }

            if (targetShape == null)
            {
                return false;
            }

            if (diagram == null)
            {
                return false;
            }

            IShape arrow;
            // Connection types are filtered as in AddConnection, but the default direction is
            // used; the result is ShapeUtility's success flag, and the created arrow is discarded.
            return ShapeUtility.Connect(
                sourceShape,
                targetShape,
                out arrow,
                it => it.DiagramMappings.TryGetValue(diagram.Type, out DiagramMapping map) && map.OrderedShapes.Any(sr => sr.IsAvailableInModelling));
        }

        /// <summary>
        /// Updates the diagram ZIndices and the token selections depending on method types.
        /// </summary>
        /// <param name="selection">The <see cref="FacetViewSelection"/> information.</param>
        /// <param name="diagram">The <see cref="IDiagram"/>.</param>
        /// <param name="newEntity">The new entity added if available.</param>
        /// <param name="shapeAdded">True, if a shape was added, else false.</param>
        /// <returns></returns>
        /// <exception cref="ParameterException">Thrown, if one parameter is not evaluated.</exception>
        /// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException">selection;UpdateStructureZIndices
        /// or
        /// diagram;UpdateStructureZIndices</exception>
        private OperationDataResult<ViewContentActionResult> UpdateStructureZIndices(
            FacetViewSelection selection,
            IDiagram diagram,
            IEntity newEntity,
            bool shapeAdded)
        {
            // Both arguments are required; the resulting ParameterException becomes the
            // UnexpectedError response in callers that have a try/catch.
            if (selection == null)
            {
                throw new ParameterException(nameof(selection), nameof(UpdateStructureZIndices));
            }

            if (diagram == null)
            {
                throw new ParameterException(nameof(diagram), nameof(UpdateStructureZIndices));
            }

            // A null context counts as invalid, and in that case the z-indices are not recomputed.
            if (selection.Token.Context?.IsValid ?? false)
            {
                StorageUtility.UpdateStructureZIndices(diagram);
            }

            // The new selection keeps the token, context and variant, selects the new entity (null
            // when there is none) and adds the diagram's origin key.
            var finalSelection = new FacetViewSelection(selection.Token, selection.ContextKey, newEntity?.OriginKey, selection.VariantKey, diagram.OriginKey);

            // For an added shape, the selection fills the first and fourth arguments with nulls
            // between them; otherwise it fills the first two arguments.
            return
                shapeAdded
                    ? new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(finalSelection.YieldThis(), null, null, finalSelection.YieldThis()))
                    : new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(finalSelection.YieldThis(), finalSelection.YieldThis()));
        }

        #endregion

        /// <summary>
        /// Class ItemContainer.
        /// </summary>
        public class ItemContainer
        {
            #region Constructors and Destructors

            /// <summary>
            /// Initializes a new instance of the <see cref="ItemContainer"/> class.
            /// </summary>
            /// <param name="localizedName">Name of the localized.</param>
            /// <param name="originKey">The origin key.</param>
            /// <param name="additionalText">The additional text.</param>
            public ItemContainer(string localizedName, string originKey, string additionalText)
            {
                // The display name and the origin key are stored unchanged; only the additional
                // text is formatted.
                this.LocalizedName = localizedName;
                this.OriginKey = originKey;
                // Non-blank text is wrapped in parentheses, for example Sales becomes "(Sales)";
                // null or whitespace becomes an empty string, so the property is never null after
                // construction.
                if (!string.IsNullOrWhiteSpace(additionalText))
                {
                    this.AdditionalText = "(" + additionalText + ")";
                }
                else
                {
                    this.AdditionalText = string.Empty;
                }
            }

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets or sets the additional text.
            /// </summary>
            /// <value>The additional text.</value>
            public string AdditionalText { get; set; }

            /// <summary>
            /// Gets or sets the localized name.
            /// </summary>
            /// <value>The localized name.</value>
            public string LocalizedName { get; set; }

            /// <summary>
            /// Gets or sets the origin key.
            /// </summary>
            /// <value>The origin key.</value>
            public string OriginKey { get; set; }

            #endregion
        }
    }
}
