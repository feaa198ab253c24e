/*
 * Checks whether a stored entity can be the target of a consolidation and merges other entities
 * into it. Both actions find the target the same way: they load the entity by origin key, find its
 * facet, take the facet view named in the query or else the facet's default view, build an Editor
 * token and get the target proxy. The chosen view's data source decides whether consolidation is
 * allowed and also carries it out. A failed lookup, and in the PUT action a refused or empty
 * consolidation, is logged with the request's correlation id and answered with NotFound.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;
using Evvitor.Web.Models.ConsolidateV1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Transactions;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using BusinessObjects = Evvitor.Base.Framework.BusinessObjects;
using FrameworkServices = Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// <para>This controller inherits the <see cref="ApiController" /> class, it returns Json objects which are parsed in the client applications.</para>
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/consolidate")]
    [JsonConfiguration]
    [NSwag.Annotations.OpenApiTag("Consolidate Api (Version 1)", Description = "By using this API you can get, create, update and delete consolidations in Evvitor.", AddToDocument = true)]
    [NSwag.Annotations.OpenApiTag("MinofenInternalApi", AddToDocument = false)]
    public class ConsolidateV1Controller : ApiController
    {
        /// <summary>
        /// Determines if a target element can consolidate.
        /// </summary>
        /// <param name="parameters">The query parameters.</param>
        /// <param name="targetId">The target id.</param>
        /// <returns>HTTP response.</returns>
        [Route("{targetId}")]
        [HttpGet]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "Consolidation not found.")]
        public IHttpActionResult CanConsolidate([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string targetId, [FromUri] ConsolidateV1QueryParameters parameters = null)
        {
            // The correlation id only labels the log lines below. A request without one is logged
            // as "n/a".
            var correlationId = Helpers.ControllerHelpers.GetCorrelationId(Request) ?? "n/a";

            // A missing context is reported as NotFound, not as BadRequest.
            if (context == null)
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.CanConsolidate. Correlation id: {correlationId}: No token found for {targetId}");
                return NotFound();
            }

            if (!FrameworkServices.Utilities.StorageUtility.TryLoadByOriginKey<IEntity>(context.Storage, targetId, out var targetEntity))
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.CanConsolidate. Correlation id: {correlationId}: No target entity found for {targetId}");
                return NotFound();
            }
            // The facet is derived from the stored entity itself, so the caller cannot choose it.
            // Only the view within it can be chosen.
            var facet = context.Rules.DetermineFacet(targetEntity);
            if (facet == null)
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.CanConsolidate. Correlation id: {correlationId}: No facet found for {targetId}");
                return NotFound();
            }

            // A missing parameters object or an unknown view name falls back to the default view.
            // For example, View "Compact" on a facet without such a view uses DefaultFacetView.
            if (!facet.Type.FacetViews.TryGetValue(parameters?.View ?? string.Empty, out var facetView))
            {
                facetView = facet.DefaultFacetView;
            }

            // The token is built in the Editor role for the chosen view. That view's data source
            // is what answers the question below.
            var token = ContextToken.CreateContextToken(facet, context, Role.Editor, null, facetView);
            var targetProxy = BusinessObjects.ProxyBase.Get(context, targetEntity);

            // The lookup succeeded but no proxy could be made for the entity, so the target is
            // treated as not found.
            if (targetProxy == default)
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.CanConsolidate. Correlation id: {correlationId}: No proxy found for {targetId}");
                return NotFound();
            }


            // A refusal is not an error here. It comes back as Ok with CanConsolidate false.
            var canConsolidateResult = facetView.DataSource.CanConsolidate(token, targetProxy);

            // The id in the response is the proxy's Id, not the origin key the caller passed.
            var result =
                new Models.CanConsolidateResult
                {
                    CanConsolidate = canConsolidateResult,
                    Id = targetProxy.Id
                };

            return Ok(result);
        }

        /// <summary>
        /// Consolidates
        /// </summary>
        /// <param name="consolidateRequest">The request.</param>
        /// <param name="parameters">The query parameters.</param>
        /// <param name="targetId">The target id.</param>
        /// <returns>HTTP response.</returns>
        [Route("{targetId}")]
        [HttpPut]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "Parent element not found.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, typeof(Element), Description = "Element Could not be created.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.Unauthorized, typeof(Element), Description = "The user has no rights to perform the action.")]
        public IHttpActionResult Consolidate([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string targetId, [FromBody] ConsolidateRequest consolidateRequest, [FromUri] ConsolidateV1QueryParameters parameters = null)
        {
            // Resolves the target exactly as CanConsolidate does, with the same correlation-id
            // logging and NotFound answers.
            var correlationId = Helpers.ControllerHelpers.GetCorrelationId(Request) ?? "n/a";
            if (context == null)
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.Consolidate. Correlation id: {correlationId}: No token found for {targetId}");
                return NotFound();
            }

            if (!FrameworkServices.Utilities.StorageUtility.TryLoadByOriginKey<IEntity>(context.Storage, targetId, out var targetEntity))
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.Consolidate. Correlation id: {correlationId}: No target entity found for {targetId}");
                return NotFound();
            }
            var facet = context.Rules.DetermineFacet(targetEntity);
            if (facet == null)
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.Consolidate. Correlation id: {correlationId}: No facet found for {targetId}");
                return NotFound();
            }

            // The view chosen here also decides which data source performs the consolidation.
            if (!facet.Type.FacetViews.TryGetValue(parameters?.View ?? string.Empty, out var facetView))
            {
                facetView = facet.DefaultFacetView;
            }

            var token = ContextToken.CreateContextToken(facet, context, Role.Editor, null, facetView);
            var targetProxy = BusinessObjects.ProxyBase.Get(context, targetEntity);

            if (targetProxy == default)
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.Consolidate. Correlation id: {correlationId}: No proxy found for {targetId}");
                return NotFound();
            }

            // Permission is checked again on the server instead of relying on an earlier
            // CanConsolidate call. A refusal is answered with NotFound.
            if (!facetView.DataSource.CanConsolidate(token, targetProxy))
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.Consolidate. Correlation id: {correlationId}: proxy can not be consolidated for {targetId}");
                return NotFound();
            }

            // Secondary ids that match no stored entity are dropped without an error. For example,
            // ids a, b and c where b does not exist leave entities for a and c only.
            var secondaryEntities =
                from x in consolidateRequest.SecondaryIds.Select(x => StorageUtility.LoadByOriginKey<IEntity>(context.Storage, x)).ExcludeNullValues()
                select x;


            // Entities for which no proxy can be made are dropped as well.
            var secondaryProxies =
                from x in secondaryEntities.Select(x => BusinessObjects.ProxyBase.Get(context, x)).ExcludeNullValues()
                select x;

            // The request fails only when none of the secondary ids survive. Partly invalid lists
            // still go ahead.
            if (secondaryProxies.IsEmpty())
            {
                Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog.LogInformation(0, $"ConsolidateV1Controller.Consolidate. Correlation id: {correlationId}: no secondary proxies found for {targetId}");
                return NotFound();
            }


            // The same token is passed for both the target and the secondary proxies, so all of
            // them are handled under the target's facet view. The data source reports the ids of
            // the proxies it removed.
            facetView.DataSource.Consolidate(token, targetProxy, token, secondaryProxies, out var removedProxyIds);


            // The result echoes the target proxy's Id and lists every id the data source removed.
            var result = new ConsolidateResult { Id = targetProxy.Id };
            result.RemovedIds.AddRange(removedProxyIds);
            return Ok(result);
        }
    }
}
