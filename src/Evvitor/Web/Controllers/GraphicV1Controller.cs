/*
 * Builds the layout description of a diagram for a graphic service. The element is resolved by id
 * through the token's facet view data source, with a second try through an orphaned view context
 * token, and its mapped diagram is then required. Query parameters pick the culture, layout type,
 * output format and orientation. A valid layout type asks for that one layout only, while a
 * missing or unknown type gives flow plus whichever swimlane lane infos exist. The resulting
 * layout dictionary feeds the settings, the configuration and GraphicServiceRoot.FromProxy.
 */
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;
using Evvitor.Web.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Graphic API
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/graphic")]
    [JsonConfiguration]
    [OpenApiTag("Graphics Api (Version 1)", Description = "By using this API you can request JSON formatted layout information of a diagram, as e.g. used as input for the graphic service.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class GraphicV1Controller : ApiController
    {
        #region Action Methods
        /// <summary>
        /// Gets a graphic for diagrams.
        /// </summary>
        [Route("{id}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(GraphicServiceRoot), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(GraphicServiceRoot), Description = "Element not found.")]
        public IHttpActionResult GetGraphicRequest([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id, [FromUri] GraphicQueryParemeters parameters = null)
        {
            // The correlation id is used only in the log message below, with "n/a" when the
            // request carries none.
            var correlationId = ControllerHelpers.GetCorrelationId(Request) ?? "n/a";

            if (token == null)
            {
                return BadRequest();
            }

            var proxy = token.FacetView.DataSource.GetProxy(token, id);
            if (proxy == null)
            {
                // When the token's own view does not yield the element, the same id is retried
                // through an orphaned view context token derived from it.
                var viewContextToken = ContextToken.CreateOrphanedViewContextToken(token);
                proxy = viewContextToken.FacetView.DataSource.GetProxy(viewContextToken, id);
                if (proxy == null)
                {
                    // Only the case where both lookups fail is logged. A missing diagram below
                    // returns 404 without logging.
                    LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "GraphicV1Controller.GetGraphicRequest. Correlation id: " + correlationId + ": No data found for " + id);
                    return NotFound();
                }
            }

            var diagram = proxy.GetMappedDiagram();
            if (diagram == null)
            {
                return NotFound();
            }

            // Localization
            var providedLanguages = token.Context.Storage.GetDataCultures().Select(c => c.LCID);
            var defaultLCID = token.Context.Storage.GetDefaultDataCulture().LCID;

            // The requested LCID is kept only if it is one of the storage's data cultures. For
            // example, with cultures 1031 and 1033, default 1031 and a request for 1036, lcid
            // becomes 1031; with no parameters it is also the default.
            var lcid = parameters != null && providedLanguages.Contains(parameters.Lcid) ? parameters.Lcid : defaultLCID; // Ignore lcid if does not exist in available languages.
            // culture is set only when the caller passed a positive Lcid, so 1036 in the example
            // gives 1031 while 0 or no parameters give null.
            int? culture = parameters?.Lcid > 0 ? lcid : (int?)null;

            // Layout
            var dynamicLayout = !string.IsNullOrEmpty(parameters?.LayoutType);

            var layoutType = parameters?.LayoutType ?? "flow";
            // The comparison is case-sensitive, so "Flow" or any other value falls back to the
            // non-dynamic path that returns all layouts.
            if (!(layoutType == "flow" || layoutType == "swimlane-roles" || layoutType == "swimlane-apps"))
            {
                dynamicLayout = false;
                layoutType = "flow";
            }

            // Format
            var format = parameters?.Format ?? "json";

            // Returns flow diagram and / or swimlane role view (with restrictions for dynamic swimlanes)
            var layoutInfos = new Dictionary<string, IDiagramLaneInfo>();
            IDiagramLaneInfo rl = null;
            IDiagramLaneInfo al = null;
            // The dynamic branch runs only for a non-empty, recognized layout type and adds at
            // most one layout.
            if (dynamicLayout)
            {
                switch (layoutType)
                {
                    case "flow":
                        // Flow needs no lane info, so its entry is null.
                        layoutInfos.Add("flow", null);
                        break;
                    case "swimlane-roles":
                        // A swimlane layout is added only when lane info exists for the element.
                        // Otherwise the dictionary stays empty and the request fails at the
                        // emptiness check.
                        rl = GraphicServiceUtility.GetLaneInfo(proxy, token, true, "swimlane-roles");
                        if (rl != null)
                        {
                            layoutInfos.Add("swimlane-roles", rl);
                        }
                        break;
                    case "swimlane-apps":
                        al = GraphicServiceUtility.GetLaneInfo(proxy, token, true, "swimlane-apps");
                        if (al != null)
                        {
                            layoutInfos.Add("swimlane-apps", al);
                        }
                        break;
                }
            }
            else
            {
                // This branch always adds flow, so the emptiness check below can only fail for a
                // requested swimlane layout without lane info.
                layoutInfos.Add("flow", null);
                rl = GraphicServiceUtility.GetLaneInfo(proxy, token, true, "swimlane-roles");
                if (rl != null)
                {
                    layoutInfos.Add("swimlane-roles", rl);
                }

                al = GraphicServiceUtility.GetLaneInfo(proxy, token, true, "swimlane-apps");
                if (al != null)
                {
                    layoutInfos.Add("swimlane-apps", al);
                }
            }

            // The check catches an explicitly requested swimlane layout for which no lane info was
            // found.
            if (layoutInfos.IsEmpty())
            {
                return BadRequest("No valid layouts were found.");
            }

            // "flow" is passed as the second argument whatever layout was requested, together with
            // the chosen layouts.
            var settings = GraphicServiceRoot.GetSettings(format, "flow", layoutInfos);
            // IsVertical is null when no parameters were bound.
            var configuration = GraphicServiceRoot.GetConfiguration(culture, layoutInfos, token.Context.Storage, parameters?.IsVertical);

            // Fill return value
            var retVal = GraphicServiceRoot.FromProxy(token, proxy, settings, configuration);

            return Ok(retVal);
        }
        #endregion
    }
}
