/*
 * Exports a stored diagram as a BPMN XML download and imports a posted BPMN document into the
 * storage as process elements. Both actions need the "Processes" facet and build a diagram-view
 * token for the storage's system user in the Editor role. They pick the data culture the same way:
 * lcid 0, or a culture the storage does not list as a data culture, falls back to the default data
 * culture. Export converts the diagram through the token. Import converts the request body inside
 * a storage transaction and returns the created elements, serialized with the same token.
 */
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Serialization.Bpml;
using Evvitor.Base.Serialization.Bpml.Reader;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Evvitor.Base.Framework;
using ContextService = Evvitor.Base.Framework.Services.ContextService;
using FrameworkServices = Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// <para>This controller inherits the <see cref="ApiController" /> class, it returns Json objects which are parsed in the client applications.</para>
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/bpmn")]
    [JsonConfiguration]
    [NSwag.Annotations.OpenApiTag("BPMN Api (Version 1)", Description = "By using this API you can generate an BPML file for a given process.", AddToDocument = true)]
    public class BpmnV1Controller : ApiController
    {

        /// <summary>
        /// Get a BPMN from a passing proxy id
        /// </summary>
        /// <param name="id">Id to find the proxy.</param>
        /// <param name="lcid">The culture id.</param>
        /// <returns>The BPMN in the http response message.</returns>
        [HttpGet]
        [Route("{id}")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(string), Description = "BPMN crated.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Unable get BPMN.")]
        public IHttpActionResult Export([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(Binders.Api.ApiContextBinder))] ContextService.IStorageContext context, string id, int lcid = 0)
        {
            // A null context skips the lookup, so it ends in the same BadRequest as an id with no
            // diagram behind it.
            var entity = context != null ? FrameworkServices.Utilities.StorageUtility.LoadByOriginKey<IDiagram>(context.Storage, id) : null;
            if (entity == null) return BadRequest("Unkown identifier");
            // A storage without the Processes facet is refused before any token is built.
            if (!context.Rules.Facets.TryGetValue("Processes", out Facet processesFacet))
                return BadRequest("Processes facet not available on this storage.");
            // The token belongs to the system user with the Editor role and the facet's default
            // view, not to the calling user.
            var contextToken = ContextToken.CreateDiagramViewContextToken(context, Role.Editor, context.Storage.GetSystemUser(), processesFacet, processesFacet.DefaultFacetView);
            // Example: lcid 1031 gives German. If German is not one of context.DataCultures, the
            // next check replaces it with the default data culture.
            var culture = lcid == 0 ? context.DefaultDataCulture : new CultureInfo(lcid);
            if (!context.DataCultures.Contains(culture))
            {
                culture = context.DefaultDataCulture;
            }

            // The conversion yields the BPMN as a byte array. When it reports failure, the
            // response is a BadRequest with no message.
            if (!contextToken.TryGetBpmn(entity, culture, true, "HorizontalSwimlane", out var convertedBpmln)) return BadRequest();
            var fileToReturn = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(convertedBpmln) };

            // Marks the body as a file download named after the requested id, so id 4711 gives
            // bpmn-4711.xml.
            fileToReturn.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = "bpmn-" + id + ".xml"
            };
            fileToReturn.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
            return ResponseMessage(fileToReturn);
        }

        /// <summary>
        /// Post a BPMN is should be created.
        /// </summary>
        /// <param name="context">Evvitor context</param>
        [HttpPost]
        [Route("")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<Element>), Description = "Process imported.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Unable to import BPMN.")]
        public IHttpActionResult Import([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(Binders.Api.ApiContextBinder))] ContextService.IStorageContext context, int lcid = 0)
        {
            if (!context.Rules.Facets.TryGetValue("Processes", out Facet processesFacet))
                return BadRequest("Processes facet not available on this storage.");
            var contextToken = ContextToken.CreateDiagramViewContextToken(context, Role.Editor, context.Storage.GetSystemUser(), processesFacet, processesFacet.DefaultFacetView);
            var culture = lcid == 0 ? context.DefaultDataCulture : new CultureInfo(lcid);
            if (!context.DataCultures.Contains(culture))
            {
                culture = context.DefaultDataCulture;
            }
            // The chosen culture is set on the current thread for both formatting and UI
            // resources, so the conversion below runs under it.
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;

            // The transaction spans the whole conversion and is committed only after ConvertBPMN
            // returns without throwing.
            using var transaction = new TransactionScope(context.Storage);
            try
            {
                var converter = new BpmnConverter(contextToken, null, FrameworkServices.ExternalServices.SystemEventLog);
                // The request body is read synchronously by blocking on the stream task. The
                // reader is disposed when the try block ends.
                using var reader = new StreamReader(Request.Content.ReadAsStreamAsync().Result);
                var proxies = converter.ConvertBPMN(reader);
                transaction.Commit();
                // Elements are serialized after the commit, from the proxies the converter
                // returned.
                var result = from p in proxies.CheckNull() select Element.FromProxy(contextToken, p);
                var proxyResults = new ModelCollection<Element>(result);
                return Ok(proxyResults);
            }
            catch (Exception ex)
            {
                // Any failure while reading, converting or committing is logged and becomes a
                // generic BadRequest, so the exception text never reaches the caller.
                ex.LogException();
                return BadRequest("There was a server error on importing this BPMN file into Evvitor.");
            }
        }
    }
}
