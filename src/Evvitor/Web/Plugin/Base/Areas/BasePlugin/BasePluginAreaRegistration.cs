/*
 * Maps the URL routes of one MVC area: a REST API under
 * "{storagecollection}/{tenant}/_api/rest/..." served by the Rest controller, plus navigation, web
 * package and export routes served by controllers in the area's own namespaces. RegisterArea adds
 * all of its routes to the given AreaRegistrationContext and then passes the context to the base
 * registration. Each REST route fixes controller and action in its defaults and sets a methodType
 * route value of "editor" or "viewer". ASP.NET routing picks the first matching route, so where
 * URL shapes overlap, the order of the calls decides which action runs.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin
{
    /// <summary>
    /// Area registration for the plugin area. The area name and controller namespaces it reads come
    /// from its PluginAreaRegistration base, and RegisterArea is its one override.
    /// </summary>
    public class BasePluginAreaRegistration : PluginAreaRegistration
    {
        /// <summary>
        /// Adds the area's routes to the context, REST routes first. The maintain route is the only
        /// one with a fixed "_sysadmin/_admin" prefix, so its data and tenant values come only from
        /// its defaults. Its pool segment may be left off: "_sysadmin/_admin/_api/rest/maintain"
        /// reaches Maintain with no pool. Each REST route passes RestController's namespace to
        /// narrow where the Rest controller is looked up.
        /// </summary>
        public override void RegisterArea(AreaRegistrationContext context)
        {
            /* API REST Routings */
            context.MapApplicationRoute(
               "API_REST_MAINTAIN",
               "_sysadmin/_admin/_api/rest/maintain/{pool}",
               new
               {
                   data = "_sysadmin",
                   tenant = "_admin",
                   area = this.AreaName,
                   controller = "Rest",
                   action = "Maintain",
                   methodType = "editor",
                   pool = UrlParameter.Optional
               },
               controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // The three permissions routes with a literal next-to-last segment (users, usergroups,
            // permissionsets) are added before the generic facet route, which has the same number
            // of segments. A request such as ".../permissions/users/abc" therefore matches here
            // first, with selectedOriginKey "abc".
            context.MapApplicationRoute(
                "API_REST_PERMISSIONS_USERS",
                "{storagecollection}/{tenant}/_api/rest/permissions/users/{selectedOriginKey}",
                new { area = this.AreaName, controller = "Rest", action = "Permissions_Users", methodType = "editor" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Same shape as the users route, with the literal "usergroups". It dispatches to
            // Permissions_UserGroups and takes selectedOriginKey from the last segment.
            context.MapApplicationRoute(
                "API_REST_PERMISSIONS_USERGROUPS",
                "{storagecollection}/{tenant}/_api/rest/permissions/usergroups/{selectedOriginKey}",
                new { area = this.AreaName, controller = "Rest", action = "Permissions_UserGroups", methodType = "editor" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // The "permissionsets" variant, dispatching to Permissions_PermissionSets. Like the
            // two routes above, it must stay ahead of the {facetName} route so that this name is
            // not read as a facet.
            context.MapApplicationRoute(
                "API_REST_PERMISSIONS_PERMISSIONSETS",
                "{storagecollection}/{tenant}/_api/rest/permissions/permissionsets/{selectedOriginKey}",
                new { area = this.AreaName, controller = "Rest", action = "Permissions_PermissionSets", methodType = "editor" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Takes the remaining permissions URLs: any next-to-last segment becomes facetName.
            // For ".../permissions/processes/abc" the action gets facetName "processes" and
            // selectedOriginKey "abc". If this route were placed before the three literal routes,
            // it would capture their URLs as well, because the first match wins.
            context.MapApplicationRoute(
                "API_REST_PERMISSIONS_FACETS",
                "{storagecollection}/{tenant}/_api/rest/permissions/{facetName}/{selectedOriginKey}",
                new { area = this.AreaName, controller = "Rest", action = "Permissions_Facets", methodType = "editor" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Tenant-level info endpoint with no further path segments. The optional values id,
            // xml and the include flags have no segment in the URL, so a request can set them only
            // outside the path, for example in the query string. The same set is declared again on
            // most of the viewer routes below.
            context.MapApplicationRoute(
                "API_REST_INFO",
                "{storagecollection}/{tenant}/_api/rest/info",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Info",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // This route is one segment longer than the plain info route, so ".../info" and
            // ".../info/reporting" never compete. This one goes to ReportingInfo.
            context.MapApplicationRoute(
                "API_REST_INFO_REPORTING",
                "{storagecollection}/{tenant}/_api/rest/info/reporting",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "ReportingInfo",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Info for one system: the segment after "info/system" becomes systemKey. A request
            // ending at ".../info/system" matches none of the three info routes, because systemKey
            // has no default.
            context.MapApplicationRoute(
                "API_REST_INFO_SYSTEM",
                "{storagecollection}/{tenant}/_api/rest/info/system/{systemKey}",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "SystemInfo",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            //Facets CRUD
            context.MapApplicationRoute(
                    "API_REST_FACETS",
                    "{storagecollection}/{tenant}/_api/rest/facets",
                    new
                    {
                        area = this.AreaName,
                        controller = "Rest",
                        action = "Facets",
                        methodType = "viewer",
                        id = UrlParameter.Optional,
                        xml = UrlParameter.Optional,
                        includeInfos = UrlParameter.Optional,
                        includeDetails = UrlParameter.Optional,
                        includeFacets = UrlParameter.Optional,
                        includeTaskPanes = UrlParameter.Optional
                    },
                    controllerNamespaces: new string[] { typeof(RestController).Namespace }
                );
            // Lists the views of one facet; the segment between "facets" and "views" becomes
            // facetName. The route just above answers the bare ".../facets" URL.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Views",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Element list of one view. For example, ".../facets/f1/views/v1/elements" gives
            // facetName "f1" and facetViewKey "v1". It shares the Elements action with the
            // single-element route below, which adds selectedOriginKey.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENTS",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Elements",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // The constraint leaves ".../elements/info" to API_REST_FACETS_FACETVIEWS_ELEMENT_INFOS
            // below, which has the same shape with the literal "info" in place of the key.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENT",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Elements",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            ).Constraints["selectedOriginKey"] = "(?!info$).*";
            //Config
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENTTYPES_HELP",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/config",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "ElementTypesConfig",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Config for all element types of a facet, one level above the per-view config route
            // before it. The literal "config" sits where other facet routes have "views",
            // "reporting" or "full", which keeps these routes apart.
            context.MapApplicationRoute(
                "API_REST_FACETS_ELEMENTTYPES_ALL_HELP",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/config",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "AllElementTypesConfig",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Config for one element type: the extra last segment becomes type. So ".../config"
            // lands on ElementTypesConfig and ".../config/x" lands on ElementTypeConfig.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENTTYPE_HELP",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/config/{type}",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "ElementTypeConfig",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Info for a single element. The URL is one segment longer than the element route, so
            // that route cannot take it. Only xml is declared optional here, unlike the element
            // routes around it.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENT_INFO",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/info",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "ElementInfo",
                    methodType = "viewer",
                    xml = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Both info routes feed ElementInfo. This one carries no selectedOriginKey in its path
            // or defaults, so the action gets no element key from the route, and type may be
            // supplied from outside the path.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENT_INFOS",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/info",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "ElementInfo",
                    methodType = "viewer",
                    xml = UrlParameter.Optional,
                    type = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // All attributes of one element. The per-attribute route below adds apiName as a final
            // segment, so the two routes never match the same URL.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENT_ALLATTRIBUTES",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/attributes",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "AllAttributes",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // A single attribute: the last segment becomes apiName. For example,
            // ".../elements/e1/attributes/name" gives selectedOriginKey "e1" and apiName "name".
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ELEMENT_ATTRIBTUE",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/attributes/{apiName}",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Attribute",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // All related elements of one element. It mirrors the attributes pair, with the
            // Related route below taking one more segment as apiName.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_ALLRELATED",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/related",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "AllRelated",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Related elements for one apiName, dispatched to Related. apiName is required here
            // because it has no default.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_RELATED",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/related/{apiName}",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Related",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Children of one element. Like the other element sub-resource routes, it adds a
            // literal segment after selectedOriginKey, so it never overlaps the plain element
            // route.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_CHILDREN",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/children",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Children",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Content of one element. Same shape as the children route, with the literal
            // "content".
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_CONTENT",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/content",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Content",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Reporting over a whole facet. type is fixed to "reporting" by its default, because
            // the URL has no {type} segment. selectedOriginKey is declared optional, so the
            // Reporting action is reached with the same set of values as from the keyed route
            // below, only without a key.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_REPORTING",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/reporting",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Reporting",
                    methodType = "viewer",
                    type = "reporting",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional,
                    selectedOriginKey = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Keyed reporting: the segment after "reporting" becomes selectedOriginKey. Both
            // reporting routes set type the same way, so the action cannot tell them apart by
            // type.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_REPORTING_SELECTION",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/reporting/{selectedOriginKey}",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Reporting",
                    methodType = "viewer",
                    type = "reporting",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Full output of a facet, parallel to the reporting routes, with type fixed to "full".
            // Unlike the bare reporting route, it does not declare selectedOriginKey, so the
            // action gets no value for it from the route.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_FULL",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/full",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Full",
                    methodType = "viewer",
                    type = "full",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Keyed variant of the full route. For example, ".../facets/f1/full/e1" gives
            // facetName "f1", selectedOriginKey "e1" and type "full".
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_FULL_SELECTION",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/full/{selectedOriginKey}",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Full",
                    methodType = "viewer",
                    type = "full",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Versions of one element, the last of the element sub-resource routes tagged
            // "viewer".
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_VERSIONS",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/versions",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Versions",
                    methodType = "viewer",
                    id = UrlParameter.Optional,
                    xml = UrlParameter.Optional,
                    includeInfos = UrlParameter.Optional,
                    includeDetails = UrlParameter.Optional,
                    includeFacets = UrlParameter.Optional,
                    includeTaskPanes = UrlParameter.Optional
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );

            // Deletes one element and is tagged "editor", unlike the read routes on the same
            // element path. It declares no optional defaults, so values such as xml are not part
            // of its route values.
            context.MapApplicationRoute(
               "API_REST_FACETS_FACETVIEWS_ELEMENTS_DELETE",
               "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/elements/{selectedOriginKey}/delete",
               new { area = this.AreaName, controller = "Rest", action = "DeleteElement", methodType = "editor" },
               controllerNamespaces: new string[] { typeof(RestController).Namespace }
           );

            // Release workflow routes are keyed by selectedOriginKey directly after "release",
            // with no facet or view in the path. This one dispatches to CreateVersion.
            context.MapApplicationRoute(
                "API_REST_RELEASE_WORKFLOW_CREATE_VERSION",
                "{storagecollection}/{tenant}/_api/rest/release/{selectedOriginKey}/createversion",
                new { area = this.AreaName, controller = "Rest", action = "CreateVersion", methodType = "editor" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Lists transitions. The route below adds transitionKey as one more segment and goes
            // to ExecuteTransition, so ".../transitions" and ".../transitions/t1" stay apart.
            context.MapApplicationRoute(
                "API_REST_RELEASE_WORKFLOW_TRANSITIONS",
                "{storagecollection}/{tenant}/_api/rest/release/{selectedOriginKey}/transitions",
                new { area = this.AreaName, controller = "Rest", action = "Transitions", methodType = "editor" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Runs one transition, taking its key from the last segment. For example,
            // ".../release/e1/transitions/t1" gives selectedOriginKey "e1" and transitionKey "t1".
            context.MapApplicationRoute(
                "API_REST_RELEASE_WORKFLOW_EXECUTE_TRANSITION",
                "{storagecollection}/{tenant}/_api/rest/release/{selectedOriginKey}/transitions/{transitionKey}",
                new { area = this.AreaName, controller = "Rest", action = "ExecuteTransition", methodType = "editor" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Auto transitions are the only release route tagged "viewer". The path carries no
            // facet or view, so this route supplies facetName "users" and facetViewKey "list" as
            // fixed values.
            context.MapApplicationRoute(
                "API_REST_RELEASE_WORKFLOW_EXECUTE_AUTO_TRANSITIONS",
                "{storagecollection}/{tenant}/_api/rest/release/{selectedOriginKey}/autotransitions",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "AutoTransitions",
                    methodType = "viewer",
                    xml = UrlParameter.Optional,
                    facetName = "users",
                    facetViewKey = "list"
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );

            // Rendered diagram with an explicit file extension. The last segment is split at the
            // dot, so "main.png" gives layoutKey "main" and extension "png". This route is added
            // before the one without an extension. In the other order, a last segment such as
            // "main.png" would match that route whole as layoutKey.
            context.MapApplicationRoute(
                "API_REST_RENDERED_DIAGRAM_EXT",
                "{storagecollection}/{tenant}/_api/rest/diagram/{selectedOriginKey}/render/{culture}/{layoutKey}.{extension}",
                new { area = this.AreaName, controller = "Rest", action = "Render", methodType = "viewer" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Fallback when the last segment has no dot: layoutKey takes the whole segment and
            // extension defaults to "svg". For example, ".../render/en/main" gives culture "en",
            // layoutKey "main" and extension "svg".
            context.MapApplicationRoute(
                "API_REST_RENDERED_DIAGRAM",
                "{storagecollection}/{tenant}/_api/rest/diagram/{selectedOriginKey}/render/{culture}/{layoutKey}",
                new { area = this.AreaName, controller = "Rest", action = "Render", methodType = "viewer", extension = "svg" },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );

            // Hierarchy of a view without a starting element. The route below adds
            // selectedOriginKey and reaches the same Hierarchy action, so that action is reached
            // both with and without a key.
            context.MapApplicationRoute(
                "API_REST_FACETS_FACETVIEWS_HIERARCHY",
                "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/hierarchy",
                new
                {
                    area = this.AreaName,
                    controller = "Rest",
                    action = "Hierarchy",
                    methodType = "editor"
                },
                controllerNamespaces: new string[] { typeof(RestController).Namespace }
            );
            // Hierarchy starting at one element, whose key is taken from the last segment. Both
            // hierarchy routes are tagged "editor".
            context.MapApplicationRoute(
               "API_REST_FACETS_FACETVIEWS_HIERARCHY_ELEMENT",
               "{storagecollection}/{tenant}/_api/rest/facets/{facetName}/views/{facetViewKey}/hierarchy/{selectedOriginKey}",
               new
               {
                   area = this.AreaName,
                   controller = "Rest",
                   action = "Hierarchy",
                   methodType = "editor"
               },
               controllerNamespaces: new string[] { typeof(RestController).Namespace }
           );

            //Routings for FindCurrentElement, GoToElement and GoToCurrentElement
            context.MapApplicationRoute(
                this.AreaName + "_FindCurrentElement",
            "{storagecollection}/{tenant}/{lcid}/" + this.AreaName + "/Find/{facetName}/{facetViewKey}/{contextKey}/{versionKey}/{selectionKey}",
                new { area = this.AreaName, controller = "Facet", action = "FindCurrentElement", contextKey = UrlParameter.Optional, versionKey = UrlParameter.Optional },
                controllerNamespaces: this.ControllerNamespaces
            );
            // Same shape as the Find route, with the literal "GoTo". The area name is spliced into
            // the path as a literal, so renaming the area changes these URLs. Unlike the REST
            // routes, these routes use the area's own ControllerNamespaces.
            context.MapApplicationRoute(
                this.AreaName + "_GoToCurrentElement",
                "{storagecollection}/{tenant}/{lcid}/" + this.AreaName + "/GoTo/{facetName}/{facetViewKey}/{contextKey}/{versionKey}/{selectionKey}",
                new { area = this.AreaName, controller = "Facet", action = "GoToCurrentElement", contextKey = UrlParameter.Optional, versionKey = UrlParameter.Optional },
                controllerNamespaces: this.ControllerNamespaces
            );
            // Differs from the GoToCurrentElement route by an extra {data} segment after tenant,
            // and it names the facet values facet and facetView. With eleven segments against ten,
            // the two routes never match the same path.
            context.MapApplicationRoute(
                this.AreaName + "_GoToElement",
                "{storagecollection}/{tenant}/{data}/{lcid}/" + this.AreaName + "/GoTo/{facet}/{facetView}/{contextKey}/{versionKey}/{selectionKey}",
                new { area = this.AreaName, controller = "Facet", action = "GoToElement", contextKey = UrlParameter.Optional, versionKey = UrlParameter.Optional },
                controllerNamespaces: this.ControllerNamespaces
            );
            // Serves files from a web package. The final {*path} is a catch-all that takes the
            // rest of the URL including slashes: ".../a/b/c.js" gives path "a/b/c.js". With
            // nothing after the render segment, path defaults to "index.html". The area segment
            // here is the literal "BasePlugin" rather than the area name.
            context.MapApplicationRoute(
                this.AreaName + "_WebPackage",
                "{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/{controller}/{action}/{id}/{render}/{*path}",
                new { area = this.AreaName, controller = "File", action = "WebPackage", path = "index.html" },
                controllerNamespaces: this.ControllerNamespaces
            );
            // The export routes have no storagecollection or tenant prefix. Here the action comes
            // from the path, with ExpandSelection as its default, and id is optional. So "<area
            // name>/Export" alone reaches ExpandSelection.
            context.MapApplicationRoute(
                this.AreaName + "_ExpandSelection",
                this.AreaName + "/Export/{action}/{id}",
                new { area = this.AreaName, controller = "Export", action = "ExpandSelection", id = UrlParameter.Optional },
                controllerNamespaces: this.ControllerNamespaces
            );

            // Maps the bare URL "ExpandSelection", with no area or tenant segments, to the same
            // Export action.
            context.MapApplicationRoute(
                this.AreaName + "_export",
                "ExpandSelection",
                new { area = this.AreaName, controller = "Export", action = "ExpandSelection" },
                controllerNamespaces: this.ControllerNamespaces
            );

            // Called after all the routes above, so any routes the base registration adds to the
            // context are tried after these.
            base.RegisterArea(context);
        }

    }
}
