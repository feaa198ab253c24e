/*
 * Serves REST actions of a partial MVC controller: a proxy hierarchy with a node count, instance
 * info, pool maintenance in a sysadmin context, the permission tabs for permission sets, facet
 * elements, user groups and users, the related contexts of an entity, and diagram rendering
 * through a layout. Most actions first call IsError and return its ready error result when it is
 * set. The permission actions check the administrator role before that and answer 403 with a null
 * result. They then load the selected entity by origin key from the validated context's storage
 * and answer 400 when it is missing or of the wrong kind. Render hands the work to a
 * DiagramController that shares this controller's request context.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;

using Newtonsoft.Json;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using FromBodyAttribute = System.Web.Http.FromBodyAttribute;

public partial class RestController : Controller
{
    public JsonNetResult Hierarchy(RestParameters parameters)
    {
        // When Id is blank, every proxy of the token's facet view data source is fetched;
        // otherwise only the proxy with that Id is fetched, as a one-item sequence. Each proxy is
        // wrapped in an adapter that includes children up to IncludeChildrenDepth, expanded
        // through the same facet view, and leaves out creation id, facet name, state and
        // stereotype. The outer Select is not materialized, so each enumeration builds the
        // adapters anew.
        IEnumerable<ProxyBaseJsonAdapter> proxyAdapters = (String.IsNullOrWhiteSpace(parameters.Id)
                ? parameters.Token.FacetView.DataSource.GetProxies(parameters.Token, null).ToList()
                : parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id).YieldThis()
                    .ToList())
            .Select(
                proxy =>
                    new ProxyBaseJsonAdapter(
                        parameters.Token, proxy,
                        new ProxyBaseJsonAdapter.Settings
                        {
                            IncludeCreationId = false,
                            IncludeFacetName = false,
                            IncludeState = false,
                            IncludeStereoType = false,
                            IncludeChildren = true,
                            IncludeChildrenDepth = parameters.IncludeChildrenDepth,
                            ExpansionFacetView = parameters.Token.FacetView
                        }));

        // Counts every node, not only the roots: two roots, one with three resolved descendants
        // and one with none, give 2 + 3 = 5.
        int count = proxyAdapters.SelectMany(x => Yield(x)).Count();

        // The anonymous object is serialized with the properties count and result.
        return new JsonNetResult { Data = new { count, result = proxyAdapters } };
    }

    /// <summary>
    /// The adapter followed by all its resolved children, depth first.
    /// </summary>
    private static IEnumerable<ProxyBaseJsonAdapter> Yield(ProxyBaseJsonAdapter adapter)
    {
        // The parent comes first, so the order is depth-first pre-order.
        yield return adapter;

        // Each child's whole subtree is yielded before the next sibling, so a root with children A
        // (child A1) and B gives root, A, A1, B; recursion depth follows the depth of the adapter
        // tree.
        foreach (var child in adapter.Children.CheckNull().SelectMany(Yield))
        {
            yield return child;
        }
    }

    /// <summary>
    /// Gets a information instance for the rest api.
    /// </summary>
    /// <returns>The result.</returns>
    [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
    [Compression]
    public JsonNetResult Info()
    {
        JsonNetResult errorResult;
        // IsError hands back a ready error result through the out parameter; that result is
        // returned unchanged.
        if (this.IsError(out errorResult))
        {
            return errorResult;
        }

        // The storage context comes from the running web application rather than from a request
        // parameter.
        var currentContext = WebApplication.Current.StorageContext;

        return new JsonNetResult
        {
            Data = GetInfo(currentContext)
        };
    }

    /// <summary>
    /// Maintains the pool with the specified pool id. If the pool parameter is omitted, all database pools with the created status are maintained.
    /// </summary>
    /// <param name="pool">The pool to be maintained.</param>
    /// <returns>The result.</returns>
    [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
    [Compression]
    public JsonNetResult Maintain(RestApiVersion apiVersion, string pool)
    {
        JsonNetResult errorResult;
        if (this.IsError(out errorResult))
        {
            return errorResult;
        }

        // The pattern binds isac for the rest of the method; a non-sysadmin context gets an error
        // result, not an HTTP status code.
        if (apiVersion.Context is not ISysAdminContext isac)
        {
            return CreateErrorResult("Maintain was not successful", new OperationError("The action was called for a non sysadmin context."));
        }

        // The check is on the user carried by the API version, that is, the caller of the token.
        if (!apiVersion.User.IsAdmin())
        {
            return CreateErrorResult("Maintain was not successful", new OperationError("The api token has not the administrator role in sysadmin context."));
        }

        // The pool types only narrow the search used when no pool key is given; the Azure type is
        // added only when that feature is activated in the sysadmin context.
        var poolTypes = new HashSet<string> { "OTX_EVVITOR_DATABASE_POOL" };
        if (isac.ActivatedFeatures.Contains("AzurePoolsFeature"))
        {
            poolTypes.Add("OTX_AZURE_DATABASE_POOL");
        }

        IEnumerable<IItem> pools;

        // The lookup is tried even for a blank key. When it succeeds, only that pool is
        // maintained, whatever its type or status. When it fails, a non-blank key gives an error,
        // and a blank key leads to the search for all created pools.
        if (isac.Storage.TryLoadByOriginKey(pool, out IItem specificPool))
        {
            pools = specificPool.YieldThis();
        }
        else if (!String.IsNullOrWhiteSpace(pool))
        {
            return CreateErrorResult("Maintain was not successful", new OperationError($"The specified pool with id {pool} was not found."));
        }
        else
        {
            // Finds entities of the pool types whose ATX_POOL_STATUS, read in the invariant
            // culture, matches the quoted AVTX_CREATED value.
            pools = isac.Storage.FindEntities<IItem>(null, poolTypes, "ATX_POOL_STATUS".YieldThis(),
                CultureInfo.InvariantCulture.YieldThis(), "\"AVTX_CREATED\"");
        }

        // Holds one entry per maintained pool, in load order, pairing its origin key with the
        // outcome of MaintainPool.
        var results = new List<(string PoolOriginKey, bool MaintenanceSuccessful)>();

        foreach (var item in pools)
        {
            // A false result is recorded and the loop goes on to the next pool; an exception would
            // end the action.
            results.Add((item.OriginKey, isac.MaintainPool(item)));
        }

        // The tuples are wrapped in a REST collection, so the caller can see the outcome of each
        // pool.
        return new JsonNetResult { Data = CreateRestCollection(results) };
    }

    /// <summary>
    /// Gets the content of the PermissionSets tab.
    /// </summary>
    /// <param name="validatedContext">The validated context.</param>
    /// <param name="selectedOriginKey">The selected origin key.</param>
    /// <returns>The result.</returns>
    [CheckCurrentContext]
    [AcceptVerbs(HttpVerbs.Get)]
    [Compression]
    public JsonNetResult Permissions_PermissionSets(IContext validatedContext, string selectedOriginKey)
    {
        // The role check runs before IsError, so a caller without the administrator role gets 403
        // even when an error is pending.
        if (!(HttpContext.User is EvvitorPrincipal principal) || !principal.User!.IsInRole(Role.Administrator))
        {
            // Not authorized
            Response.StatusCode = 403;
            return null;
        }

        if (this.IsError(out JsonNetResult errorResult))
        {
            return errorResult;
        }

        // A missing context or key throws instead of producing a 400 response.
        if (validatedContext == null)
        {
            throw new ArgumentNullException(nameof(validatedContext));
        }

        if (String.IsNullOrWhiteSpace(selectedOriginKey))
        {
            throw new ArgumentNullException(nameof(selectedOriginKey));
        }

        var selectedEntity = validatedContext.Storage.LoadByOriginKey<IItem>(selectedOriginKey);
        // The null-conditional makes a missing entity and an entity of another type both fall
        // through to 400.
        if (selectedEntity?.Type == "OTX_CONFIG_PERMISSION_SET")
        {
            // This overload takes only the entity: no context, patch flag or model is passed.
            return HandlePermissionsRequest(selectedEntity);
        }

        Response.StatusCode = 400;
        return null;
    }

    /// <summary>
    /// Gets the permission information of an element of a facet: whether it can carry its own
    /// permissions, the master element they are kept on, and the permission set other users get.
    /// </summary>
    /// <param name="validatedContext">The validated context.</param>
    /// <param name="facetName">The name or API name of the element's facet.</param>
    /// <param name="selectedOriginKey">The selected origin key.</param>
    /// <returns>The result.</returns>
    [CheckCurrentContext]
    [AcceptVerbs(HttpVerbs.Get)]
    [Compression]
    public JsonNetResult Permissions_Facets(IContext validatedContext, string facetName, string selectedOriginKey)
    {
        // Same gate as the other permission tabs.
        if (!(HttpContext.User is EvvitorPrincipal principal) || !principal.User!.IsInRole(Role.Administrator))
        {
            // Not authorized
            Response.StatusCode = 403;
            return null;
        }

        if (this.IsError(out JsonNetResult errorResult))
        {
            return errorResult;
        }

        if (validatedContext == null)
        {
            throw new ArgumentNullException(nameof(validatedContext));
        }

        if (String.IsNullOrWhiteSpace(selectedOriginKey))
        {
            throw new ArgumentNullException(nameof(selectedOriginKey));
        }

        // Only an element of the named facet is accepted; anything else yields 400.
        var selectedEntity = validatedContext.Storage.LoadByOriginKey<IEntity>(selectedOriginKey);
        // The facet is determined from the entity's type, so a missing entity and an entity type
        // without a facet both give 400.
        var facet = selectedEntity == null ? null : validatedContext.Rules.DetermineFacetByEntityType(selectedEntity.Type);
        // facetName matches case-insensitively against either the facet type's name or its API
        // name; for example, "risks" matches a facet whose API name is "Risks".
        if (facet == null || !(String.Equals(facet.Type.Name, facetName, StringComparison.OrdinalIgnoreCase) ||
                               String.Equals(facet.Type.GetApiName(validatedContext.Storage), facetName, StringComparison.OrdinalIgnoreCase)))
        {
            Response.StatusCode = 400;
            return null;
        }

        // masterEntity is the element that keeps the permissions; when it comes back null,
        // MasterOriginKey is serialized as null.
        var canHaveOwnPermissions = selectedEntity.CanHaveOwnPermissions(validatedContext, out var masterEntity, null);
        // A reference to something other than a permission set is no permission set for other users.
        var permissionSetForOtherUsers = selectedEntity.HasPermissionForOtherUserSetToSpecificPermissionSet(null, out var loaded) ? loaded : null;

        // Only origin keys are returned, never the loaded entities themselves.
        return new JsonNetResult
        {
            Data = new
            {
                EntityOriginKey = selectedEntity.OriginKey,
                CanHaveOwnPermissions = canHaveOwnPermissions,
                MasterOriginKey = masterEntity?.OriginKey,
                PermissionSetForOtherUsers = permissionSetForOtherUsers?.OriginKey
            }
        };
    }

    /// <summary>
    /// Gets the content of the Usergroups tab.
    /// </summary>
    /// <param name="validatedContext">The validated context.</param>
    /// <param name="selectedOriginKey">The selected origin key.</param>
    /// <param name="model">The model.</param>
    /// <returns>The result.</returns>
    [CheckCurrentContext]
    [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Patch)]
    [Compression]
    public JsonNetResult Permissions_UserGroups(IContext validatedContext, string selectedOriginKey, [FromBody] UserGroupPatchModel model)
    {
        if (!(HttpContext.User is EvvitorPrincipal principal) || !principal.User!.IsInRole(Role.Administrator))
        {
            // Not authorized
            Response.StatusCode = 403;
            return null;
        }

        if (this.IsError(out JsonNetResult errorResult))
        {
            return errorResult;
        }

        if (validatedContext == null)
        {
            throw new ArgumentNullException(nameof(validatedContext));
        }

        if (String.IsNullOrWhiteSpace(selectedOriginKey))
        {
            throw new ArgumentNullException(nameof(selectedOriginKey));
        }

        // The request method decides between reading and changing permissions; model is bound from
        // the request body and is passed on even for GET.
        var isPatchRequest = Request.HttpMethod == "PATCH";
        // The origin key must load as a user group; any other entity or a missing one gives 400.
        var selectedEntity = validatedContext.Storage.LoadByOriginKey<IUserGroup>(selectedOriginKey);
        if (selectedEntity != null)
        {
            return HandlePermissionsRequest(validatedContext, selectedEntity, isPatchRequest, model);
        }

        Response.StatusCode = 400;
        return null;
    }

    /// <summary>
    /// Gets the content of the Users tab.
    /// </summary>
    /// <param name="validatedContext">The validated context.</param>
    /// <param name="selectedOriginKey">The selected origin key.</param>
    /// <param name="model">The model.</param>
    /// <returns>The result.</returns>
    [CheckCurrentContext]
    [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Patch)]
    [Compression]
    public JsonNetResult Permissions_Users(IContext validatedContext, string selectedOriginKey, [FromBody] UserPatchModel model)
    {
        if (!(HttpContext.User is EvvitorPrincipal principal) || !principal.User!.IsInRole(Role.Administrator))
        {
            // Not authorized
            Response.StatusCode = 403;
            return null;
        }

        if (this.IsError(out JsonNetResult errorResult))
        {
            return errorResult;
        }

        if (validatedContext == null)
        {
            throw new ArgumentNullException(nameof(validatedContext));
        }

        if (String.IsNullOrWhiteSpace(selectedOriginKey))
        {
            throw new ArgumentNullException(nameof(selectedOriginKey));
        }

        var isPatchRequest = Request.HttpMethod == "PATCH";
        // The origin key must load as a user; any other entity or a missing one gives 400.
        var selectedEntity = validatedContext.Storage.LoadByOriginKey<IUser>(selectedOriginKey);
        if (selectedEntity != null)
        {
            return HandlePermissionsRequest(validatedContext, selectedEntity, isPatchRequest, model);
        }

        Response.StatusCode = 400;
        return null;
    }

    /// <summary>
    /// Gets the related contexts of an entity.
    /// </summary>
    /// <param name="parameters">The parameters.</param>
    /// <returns>The related contexts of an entity</returns>
    [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
    [Compression]
    public JsonNetResult Related(RestParameters parameters, string apiName)
    {
        if (this.IsError(out JsonNetResult errorResult))
        {
            return errorResult;
        }

        if (parameters == null)
        {
            throw new ArgumentNullException(nameof(parameters));
        }

        // Unlike Render, a blank Id is not rejected here; the proxy is resolved through the
        // token's facet view data source.
        ProxyBase selectedEntity = parameters.Token.FacetView.DataSource.GetProxy(parameters.Token, parameters.Id);
        var hierarchy = selectedEntity.PrimaryEntityType.InheritanceHierarchy;
        // The token's filters are extended with the inheritance hierarchy of the selected entity's
        // primary type, so related contexts of base types are matched as well.
        var extendedToken = ContextToken.CreateContextTokenWithExtendedFilters(parameters.Token, hierarchy);

        var relatedContexts = GetRelatedContexts(parameters, extendedToken, selectedEntity, apiName);

        // count is the size of the returned collection and has no nested entries.
        int count = relatedContexts.Count;

        return new JsonNetResult { Data = new { count, result = relatedContexts } };
    }

    /// <summary>
    /// Renders the diagram of an entity through the first of the requested layouts that produces a
    /// result. Every failed check sets a 4xx status, asks IIS to keep the JSON body instead of its
    /// own error page, and returns an OperationResult.
    /// </summary>
    [AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]
    [Compression]
    public ActionResult Render(RestParameters parameters, int culture, string layoutKey, string extension, string[] fallbackLayoutKeys)
    {
        if (this.IsError(out JsonNetResult errorResult))
        {
            return errorResult;
        }

        if (parameters == null)
        {
            throw new ArgumentNullException(nameof(parameters));
        }

        // parameters.Id carries the selected origin key, which is why the message names
        // selectedOriginKey.
        if (String.IsNullOrWhiteSpace(parameters.Id))
        {
            this.Response.StatusCode = 400;
            Response.TrySkipIisCustomErrors = true;
            return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "selectedOriginKey is missing!") };
        }

        if (String.IsNullOrWhiteSpace(layoutKey))
        {
            this.Response.StatusCode = 400;
            Response.TrySkipIisCustomErrors = true;
            return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "layoutKey is missing!") };
        }

        // culture is a numeric culture identifier; the UI culture of the current thread is
        // switched, which affects the text produced by rendering.
        var cultureInfo = CultureInfo.GetCultureInfo(culture);
        if (cultureInfo != null)
        {
            CultureInfo.CurrentUICulture = cultureInfo;
        }

        // The entity is loaded from the token's context, not from a validated context parameter.
        var entity = parameters.Token.Context.Storage.LoadByOriginKey<IEntity>(parameters.Id);

        if (entity == null)
        {
            this.Response.StatusCode = 404;
            Response.TrySkipIisCustomErrors = true;
            return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "Entity from selectedOriginKey could not be loaded!") };
        }

        // A diagram entity is used directly. An item uses its first linked diagram after
        // association and release cycle diagrams are dropped. Any other entity gives null, which
        // leads to 404.
        var diagram = entity as IDiagram ?? (entity as IItem)?.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault();

        if (diagram == null)
        {
            this.Response.StatusCode = 404;
            Response.TrySkipIisCustomErrors = true;
            return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "Entity is no diagram or has no linked diagram!") };
        }

        // The requested layout key is tried first, then the fallback keys in order. Keys that
        // match no layout of the diagram by API name are dropped, as are all keys when the
        // diagram's type has no layouts (GetLayouts gives null).
        var layouts = layoutKey
            .Yield(fallbackLayoutKeys)
            .Select(k => parameters.Token.Context.LayoutConfig.GetLayouts(diagram)?.FirstOrDefault(l => l.GetApiName(parameters.Token.Context.Storage) == k))
            .ExcludeNullValues();

        // layouts is lazy, so IsEmpty and the later foreach each evaluate GetLayouts again.
        if (layouts.IsEmpty())
        {
            this.Response.StatusCode = 400;
            Response.TrySkipIisCustomErrors = true;
            return new JsonNetResult { Data = new OperationResult(OperationResultType.Error, "layoutKey is invalid!") };
        }

        // We need a new Controller to be able to call the RenderDiagram Action from a Layout.
        using (var diagramController = new DiagramController())
        {
            // Sharing ControllerContext and Url lets the diagram actions write to the same
            // response and build URLs for the same request.
            diagramController.ControllerContext = this.ControllerContext;
            diagramController.Url = this.Url;
            ActionResult result = null;
            foreach (var layout in layouts)
            {
                // The first layout whose rendering succeeds wins and the status is set to 200. If
                // none succeeds, result is still null when it is returned.
                if (this.TryGetRenderingResult(parameters, extension, diagram, layout, diagramController, out result))
                {
                    this.Response.StatusCode = 200;
                    break;
                }
            }

            return result;
        }
    }
}
