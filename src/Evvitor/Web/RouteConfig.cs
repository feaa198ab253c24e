/*
 * Builds the URL table in three steps. Web API routes for the _api endpoints are registered before
 * plugins. MVC routes for permalinks, resources, variant redirects and tenant pages are registered
 * after plugins. A controller type resolver is set for Web API. Every pattern passed to the
 * LayoutHelpers map methods here starts with {storagecollection}, and all but the three admin
 * storage routes continue with {tenant}. ASP.NET routing takes the first route that matches, so
 * registration order decides which pattern handles a URL that several could match; most comments
 * below explain that order.
 */
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Controllers;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using static System.Web.LayoutHelpers;

namespace Evvitor.Web
{
    /// <summary>
    /// Register web routes
    /// </summary>
    public static class RouteConfig
    {
        /// <summary>
        /// Register routes (registered after plugins to be able to overwrite the routes by specific solutions)
        /// </summary>
        /// <param name="routes">Routes</param>
        public static void RegisterRoutesAfterPlugins(RouteCollection routes)
        {
            // The first matching route wins, so any route a plugin added before this call takes
            // precedence over everything registered here. Ignore routes come first so that paths
            // such as Errors/... or WebResource.axd stop routing and never reach a controller.
            routes.IgnoreRoute("Errors/{*pathInfo}");
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Only these two exact AuthServices paths are excluded; any other AuthServices URL
            // still goes through the routes below.
            routes.IgnoreRoute("AuthServices/Acs");
            routes.IgnoreRoute("AuthServices/Logout");

            // A URL such as sc/t/go/X would also match the default route at the end, with data go
            // and lcid X. This route has to come before it.
            LayoutHelpers.MapApplicationRoute(
              routes,
                "PermaLink-GO",
                "{storagecollection}/{tenant}/go/{id}",
                new
                {
                    data = "Public",
                    controller = "Public",
                    action = "GoToPermaLink"
                },
                new[] { typeof(PermaLinkGoController).Namespace });

            // Placed before the generic Resources route. For sc/t/Resources/CssFile/site.css both
            // routes match, but only this one strips the .css suffix, giving id site instead of
            // site.css.
            LayoutHelpers.MapApplicationRoute(
              routes,
                "ResourcesCssId",
                "{storagecollection}/{tenant}/Resources/{action}/{id}.css",
                new
                {
                    data = "Resources",
                    controller = "Resources",
                    action = "CssFile",
                    id = UrlParameter.Optional
                },
                new[] { typeof(ResourcesController).Namespace });

            // The action comes from the file name, so sc/t/Resources/CssFile.css gives action
            // CssFile and the action default is overridden. Without this route, the generic
            // Resources route would take the whole CssFile.css as the action name.
            LayoutHelpers.MapApplicationRoute(
              routes,
                "ResourcesCss",
                "{storagecollection}/{tenant}/Resources/{action}.css",
                new { data = "Resources", controller = "Resources", action = "CssFile" },
                new[] { typeof(ResourcesController).Namespace });

            // The script form works the same way: sc/t/Resources/JavaFile.js gives action
            // JavaFile, where the generic route below would give action JavaFile.js.
            LayoutHelpers.MapApplicationRoute(
              routes,
                "ResourcesJs",
                "{storagecollection}/{tenant}/Resources/{action}.js",
                new { data = "Resources", controller = "Resources", action = "JavaFile" },
                new[] { typeof(ResourcesController).Namespace });

            // Must precede the generic Resources route. For
            // sc/t/Resources/AutoImage/logo.small.png, the generic route would keep id as
            // logo.small.png, while this one yields id logo and render small.
            LayoutHelpers.MapApplicationRoute(
                routes,
                "ResourcesAutoImage",
                "{storagecollection}/{tenant}/Resources/{action}/{id}.{render}.png",
                new { data = "Resources", controller = "Resources", action = "AutoImage", id = UrlParameter.Optional },
                new[] { typeof(ResourcesController).Namespace });

            // Fallback for the resource area. Because id is optional, sc/t/Resources/Fonts matches
            // with action Fonts and no id.
            LayoutHelpers.MapApplicationRoute(
                 routes,
                "Resources",
                "{storagecollection}/{tenant}/Resources/{action}/{id}",
                new { data = "Resources", controller = "Resources", action = "CssFile", id = UrlParameter.Optional },
                new[] { typeof(ResourcesController).Namespace });

            LayoutHelpers.MapRedirectToHomeApplicationRoute(
                routes,
                new[] { typeof(HomeController).Namespace });

            // The catch-all path keeps Master URLs away from the default routes. Otherwise
            // sc/t/Master/1033/Home/Index would match with data Master; here it reaches
            // VariantsFixRedirect with path 1033/Home/Index.
            LayoutHelpers.MapApplicationRoute(
                routes,
                "VariantsFix",
                "{storagecollection}/{tenant}/Master/{*path}",
                new { lcid = UrlParameter.Optional, data = "Public", controller = "Public", action = "VariantsFixRedirect" },
                new[] { typeof(PublicController).Namespace });

            // The extension routes run from most to least specific. Here a last segment like
            // report.print.pdf splits into id report, render print and extension pdf. The
            // {id}.{extension} route further down would also accept that segment, but without a
            // separate render value.
            LayoutHelpers.MapApplicationRoute(
                routes,
                "default_render_extension",
                "{storagecollection}/{tenant}/{data}/{lcid}/{controller}/{action}/{id}.{render}.{extension}",
                new { data = WebApplication.ExportSubFolderName, controller = "Home", action = "Index", id = UrlParameter.Optional },
                new[] { typeof(ResourcesController).Namespace });

            // Same split without an id segment: sc/t/d/1033/Home/Index.print.pdf gives action
            // Index, render print and extension pdf. It sits before default_main_extension, which
            // would also match that last segment.
            LayoutHelpers.MapApplicationRoute(
              routes,
                "default_main_render_extension",
                "{storagecollection}/{tenant}/{data}/{lcid}/{controller}/{action}.{render}.{extension}",
                new { data = WebApplication.ExportSubFolderName, controller = "Home", action = "Index" },
                new[] { typeof(ResourcesController).Namespace });

            // The last segment must contain a dot. sc/t/d/1033/Home/Index/readme.txt gives id
            // readme and extension txt, while a last segment without a dot falls through to the
            // plain default route.
            LayoutHelpers.MapApplicationRoute(
               routes,
                "default_extension",
                "{storagecollection}/{tenant}/{data}/{lcid}/{controller}/{action}/{id}.{extension}",
                new { data = WebApplication.ExportSubFolderName, controller = "Home", action = "Index" },
                new[] { typeof(ResourcesController).Namespace });

            // sc/t/d/1033/Home/Index.csv gives action Index and extension csv. The id default adds
            // a route value that this pattern has no segment to set.
            LayoutHelpers.MapApplicationRoute(
                routes,
                "default_main_extension",
                "{storagecollection}/{tenant}/{data}/{lcid}/{controller}/{action}.{extension}",
                new { data = WebApplication.ExportSubFolderName, controller = "Home", action = "Index", id = UrlParameter.Optional },
                new[] { typeof(ResourcesController).Namespace });

            // Registered last as the general fallback. lcid has no default, so the shortest match
            // is four segments: sc/t/d/1033 maps to controller Home, action Index and no id. A
            // three-segment URL matches none of the default routes.
            LayoutHelpers.MapApplicationRoute(
                routes,
                "default",
                "{storagecollection}/{tenant}/{data}/{lcid}/{controller}/{action}/{id}",
                new { data = WebApplication.ExportSubFolderName, controller = "Home", action = "Index", id = UrlParameter.Optional },
                new[] { typeof(ResourcesController).Namespace });
        }

        /// <summary>
        /// Register routes (registered before plugins)
        /// </summary>
        /// <param name="routes">Routes</param>
        public static void RegisterRoutesBeforePlugins(RouteCollection routes)
        {
            // These routes must be in the table before the MVC default routes. Otherwise
            // sc/t/_api/v1/basic/elements would match the default route as data _api, lcid v1,
            // controller basic and action elements.
            LayoutHelpers.MapApplicationHttpRoute<BasicV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/basic/elements",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<BasicV1Controller>(
              routes,
              "{storagecollection}/{tenant}/_api/v1/basic/elements/{id}",
              defaults: null,
              logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<PowerPlatformV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/powerplatform/elements",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<PowerPlatformV1Controller>(
              routes,
              "{storagecollection}/{tenant}/_api/v1/powerplatform/elements/{id}",
              defaults: null,
              logStatistics: false);

            // The trailing literals children and parent pick the action through the defaults,
            // since the URL has no action segment.
            LayoutHelpers.MapApplicationHttpRoute<PowerPlatformV2Controller>(
              routes,
              "{storagecollection}/{tenant}/_api/v2/powerplatform/elements/{id}/children",
              defaults: new { action = "GetChildren" },
              logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<PowerPlatformV2Controller>(
              routes,
              "{storagecollection}/{tenant}/_api/v2/powerplatform/elements/{id}/parent",
              defaults: new { action = "GetParent" },
              logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DataV1Controller>(
               routes,
               "{storagecollection}/{tenant}/_api/v1/data/elements",
               defaults: null,
               logStatistics: false);

            // The V1 item route names GetById as its action, while the V1 collection route and
            // both V2 data routes pass null defaults and leave action choice outside this table.
            LayoutHelpers.MapApplicationHttpRoute<DataV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/data/elements/{id}",
                defaults: new { action = "GetById" },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DataV2Controller>(
               routes,
               "{storagecollection}/{tenant}/_api/v2/data/elements",
               defaults: null,
               logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DataV2Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v2/data/elements/{id}",
                defaults: null,
                logStatistics: false);

            // nameof fixes the action default to the method name at compile time, so renaming
            // GetGraphicRequest also updates this route.
            LayoutHelpers.MapApplicationHttpRoute<GraphicV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/graphic/{id}",
                defaults: new { action = nameof(GraphicV1Controller.GetGraphicRequest) },
                logStatistics: false);

            // Only the collection route gets defaults, controller stereotypes and expand full. The
            // {id} route below passes null and false positionally for the same two parameters.
            LayoutHelpers.MapApplicationHttpRoute<StereotypesV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/stereotypes",
                defaults: new { controller = "stereotypes", expand = "full" },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<StereotypesV1Controller>(
              routes,
              "{storagecollection}/{tenant}/_api/v1/stereotypes/{id}",
              null,
              false);

            // The casts are needed because an anonymous type member cannot be initialized with a
            // bare null. logStatistics is true only here and on the selectioninfo collection
            // route.
            LayoutHelpers.MapApplicationHttpRoute<PermalinksV1Controller>(
              routes,
              "{storagecollection}/{tenant}/_api/v1/permalinks",
              defaults: new { controller = (string)null, expand = (string)null },
              logStatistics: true);

            // The top and skip defaults, 0 and 100, apply only on the collection route; the {id}
            // route below has none.
            LayoutHelpers.MapApplicationHttpRoute<ReportingV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/reporting",
                defaults: new { controller = (string)null, top = 0, skip = 100 },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<ReportingV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/reporting/{id}",
                null,
                false);

            // {facet} is the only variable segment, and no route here ends at hierarchy without
            // it.
            LayoutHelpers.MapApplicationHttpRoute<HierarchyV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/hierarchy/{facet}",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<ApiNameLocalizationV1Controller>(
              routes,
              "{storagecollection}/{tenant}/_api/v1/apiname",
              defaults: new { action = nameof(ApiNameLocalizationV1Controller.Get) },
              logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<ElementParticipantsV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/participants/{id}",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<ElementSubscriptionsV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/subscriptions/{id}",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<FileV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/file",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<FileV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/file/{id}",
                defaults: null,
                logStatistics: false);

            // The result and status routes have seven segments and the Run route has six, so they
            // cannot collide. {runId} and {id} are different route value names for the same sixth
            // segment.
            LayoutHelpers.MapApplicationHttpRoute<AutomationV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/automation/{runId}/result",
                defaults: new { action = nameof(AutomationV1Controller.GetResult) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<AutomationV1Controller>(
               routes,
               "{storagecollection}/{tenant}/_api/v1/automation/{runId}/status",
               defaults: new { action = nameof(AutomationV1Controller.GetStatus) },
               logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<AutomationV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/automation/{id}",
                defaults: new { action = nameof(AutomationV1Controller.Run) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<FeatureFlagsV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/featureflags",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<OpsServiceFeatureFlagsV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/opsservice-featureflags",
                defaults: null,
                logStatistics: false);

            // The collection route sets no action. The distribute and status routes below are
            // longer and name their actions through nameof.
            LayoutHelpers.MapApplicationHttpRoute<DistributionPrimaryV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/distribution/primary",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DistributionPrimaryV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/distribution/primary/{runId}/status",
                defaults: new { action = nameof(DistributionPrimaryV1Controller.GetStatus) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DistributionPrimaryV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/distribution/primary/distribute",
                defaults: new { action = nameof(DistributionPrimaryV1Controller.Distribute) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DistributionSecondaryV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/distribution/secondary",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DistributionSecondaryV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/distribution/secondary/{workingFolderId}/status",
                defaults: new { action = nameof(DistributionSecondaryV1Controller.GetStatus) },
                logStatistics: false);

            // Distribute is reachable from two patterns. This one sets workingFolderId, while
            // sc/t/_api/v1/distribution/secondary/distribute, the next route, gives no such route
            // value.
            LayoutHelpers.MapApplicationHttpRoute<DistributionSecondaryV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/distribution/secondary/{workingFolderId}/distribute",
                defaults: new { action = nameof(DistributionSecondaryV1Controller.Distribute) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<DistributionSecondaryV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/distribution/secondary/distribute",
                defaults: new { action = nameof(DistributionSecondaryV1Controller.Distribute) },
                logStatistics: false);

            // Admin routes put the literal _admin where other routes have {tenant}, and add tenant
            // _admin as a default, so the route values still carry a tenant.
            LayoutHelpers.MapApplicationHttpRoute<StoragesV1Controller>(
                routes,
                "{storagecollection}/_admin/_api/v1/storages",
                defaults: new { tenant = "_admin" },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<StoragesV2Controller>(
                routes,
                "{storagecollection}/_admin/_api/v2/storages",
                defaults: new { tenant = "_admin" },
                logStatistics: false);

            // sc/_admin/_api/v2/storages/42/creationstatus gives id 42 and action
            // GetCreationStatus. No V2 route here addresses a single storage without the status
            // suffix.
            LayoutHelpers.MapApplicationHttpRoute<StoragesV2Controller>(
                routes,
                "{storagecollection}/_admin/_api/v2/storages/{id}/creationstatus",
                defaults: new { tenant = "_admin", action = nameof(StoragesV2Controller.GetCreationStatus) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<ElementDetailsV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/details/{id}",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<BpmnV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/bpmn",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<BpmnV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/bpmn/{id}",
                defaults: null,
                logStatistics: false);

            // The email address fills a whole path segment. The three leaders routes differ only
            // in their last literal, which selects the action.
            LayoutHelpers.MapApplicationHttpRoute<LeadersV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/leaders/{email}/orgunits",
                defaults: new { action = nameof(LeadersV1Controller.GetOrgUnits) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<LeadersV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/leaders/{email}/positions",
                defaults: new { action = nameof(LeadersV1Controller.GetPositions) },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<LeadersV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/leaders/{email}/employees",
                defaults: new { action = nameof(LeadersV1Controller.GetEmployees) },
                logStatistics: false);

            // The webhooks collection route sets controller serviceHooks and expand detail; the
            // {id} route below sets neither.
            LayoutHelpers.MapApplicationHttpRoute<WebHookV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/webhooks",
                defaults: new { controller = "serviceHooks", expand = "detail" },
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<WebHookV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/webhooks/{id}",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<SelectionInfoV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/selectioninfo",
                defaults: null,
                logStatistics: true);

            LayoutHelpers.MapApplicationHttpRoute<SelectionInfoV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/selectioninfo/{id}",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<FacetsV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/facets",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<FacetsV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/facets/{id}",
                defaults: null,
                logStatistics: false);

            // Only a {targetId} form is mapped for consolidate; there is no collection route for
            // it here.
            LayoutHelpers.MapApplicationHttpRoute<ConsolidateV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/consolidate/{targetId}",
                defaults: null,
                logStatistics: false);

            // Like most resources above, users is mapped as a collection route and an {id} route,
            // both with null defaults and statistics off.
            LayoutHelpers.MapApplicationHttpRoute<UsersV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/users",
                defaults: null,
                logStatistics: false);

            LayoutHelpers.MapApplicationHttpRoute<UsersV1Controller>(
                routes,
                "{storagecollection}/{tenant}/_api/v1/users/{id}",
                defaults: null,
                logStatistics: false);
        }

        /// <summary>
        /// Lets Web API find the controllers of the _api routes with its own checks, the name first: a type that is
        /// no controller by its name is not loaded further (under Mono the SAML stand-ins do not load, their fields
        /// being of System.IdentityModel.Metadata types that Mono lacks)
        /// </summary>
        /// <param name="configuration">Web API configuration</param>
        public static void RegisterHttpControllerTypes(System.Web.Http.HttpConfiguration configuration)
        {
            // Replace swaps the resolver that Web API uses. The length check rejects a type named
            // just Controller: FooController, at 13 characters, passes, while Controller, at 10,
            // does not. EndsWith ignores case, so a name ending in CONTROLLER also counts. Because
            // && stops at the first false test, the class, visibility, abstract and interface
            // checks run only for names that pass.
            configuration.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerTypeResolver), new System.Web.Http.Dispatcher.DefaultHttpControllerTypeResolver(
                t => t.Name.Length > "Controller".Length && t.Name.EndsWith("Controller", System.StringComparison.OrdinalIgnoreCase)
                     && t.IsClass && t.IsVisible && !t.IsAbstract && typeof(System.Web.Http.Controllers.IHttpController).IsAssignableFrom(t)));
        }
    }
}
