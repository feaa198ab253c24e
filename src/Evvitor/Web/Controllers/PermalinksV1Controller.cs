/*
 * Exposes a Web API under each tenant's _api/v1/permalinks route that reports permalinks for a
 * selected element and can create them. Both actions receive a FacetViewSelection that
 * ApiFacetViewSelectionBinder builds from the request. The POST action resolves the element and
 * maps the requested link type to an attribute selection value. It then builds permalink
 * properties and gets or creates the link, and finally delegates to the GET action, so both return
 * the same PermaLinkInfoModel. GET reads availability flags and URLs from PermaLinkSelectionInfo
 * and answers 400 when no info can be built.
 */
using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Models;
using NSwag.Annotations;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Web.Controllers
{
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/permalinks")]
    [JsonConfiguration]
    [OpenApiTag("Permalinks Api (Version 1)", Description = "By using this API you can get a permalink of an element in Evvitor.",
        DocumentationDescription = "Documentation", DocumentationUrl = "https://docs.vendor.example/developer/rest-api/overview/permalinks-api/",
        AddToDocument = true)]
    [OpenApiTag("MinofenInternalApi", AddToDocument = false)]
    public class PermalinksV1Controller : ApiController
    {
        /// <summary>
        /// Maps the client's link type to the selection value that BuildPermaLinkProperties
        /// expects, for example "ofVersion" to AVTX_LINK_TO_VERSION; any other string, including
        /// null, falls to default and yields null, which makes the POST skip link creation while
        /// still returning link info.
        /// </summary>
        private static string ConvertJsActionNameToAttributeSelectionValue(string jsActionName)
        {
            switch (jsActionName)
            {
                case "independentOfVersion":
                    return "AVTX_LINK_TO_CONTAINER";
                case "ofVersion":
                    return "AVTX_LINK_TO_VERSION";
                case "ofSelectionInVersion":
                    return "AVTX_LINK_TO_SELECTION";
                default:
                    return null;
            }
        }

        [Route("")]
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PermaLinkInfoModel), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid selection data.")]
        public IHttpActionResult GetOrCreatePermaLink(
            [OpenApiIgnore][ModelBinder(typeof(ApiFacetViewSelectionBinder))]FacetViewSelection selection,
            [FromBody]PermaLinkCreationModel model,
            [FromUri]string facet, [FromUri]string view
        )
        {
            // The selected element must resolve through the view's data source for the selection's
            // context key; otherwise the request is rejected before any entity is loaded or any
            // link is created.
            var sourceElement = selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
            if (sourceElement == null)
            {
                return BadRequest();
            }

            // The entity is looked up by the same context key in the context's storage and is only
            // used as input to BuildPermaLinkProperties.
            var entity = StorageUtility.LoadByOriginKey<IEntity>(selection.Token.Context.Storage, selection.ContextKey);

            // The null-conditional access means a request without a body yields a null link type,
            // so nothing is created and the response only reports the current permalink state.
            var attributeSelectionValue = ConvertJsActionNameToAttributeSelectionValue(model?.LinkType);
            if (attributeSelectionValue != null)
            {
                var permaLinkProperties = PermaLinkCreateLinkAction.BuildPermaLinkProperties(selection.Token.Context, selection.RouteData, entity, selection.VersionKey, selection.SelectionKey, attributeSelectionValue);
                // Creation happens only when properties could be built; if not, the method still
                // falls through to the info response.
                if (permaLinkProperties != null)
                {
                    PermaLinkUtility.GetOrCreatePermaLink(selection.Token.Context, permaLinkProperties);
                }
            }

            // Reusing the GET action means the response reflects the state after any creation;
            // facet and view are passed through unchanged.
            return GetPermaLinkInfo(selection, facet, view);
        }

        [Route("")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(PermaLinkInfoModel), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid selection data.")]
        public IHttpActionResult GetPermaLinkInfo(
            [OpenApiIgnore][ModelBinder(typeof(ApiFacetViewSelectionBinder))]FacetViewSelection selection,
            [FromUri]string facet, [FromUri]string view
        )
        {
            // A null result means no permalink info could be derived from the selection, which is
            // reported as 400.
            var info = PermaLinkSelectionInfo.Create(selection);
            if (info == null)
            {
                return BadRequest();
            }

            // Copies one flag and URL pair for each of the three link kinds that the link type
            // switch maps.
            var model = new PermaLinkInfoModel
            {
                CanBeIndependentOfVersion = info.CanBeIndependentOfVersion,
                UrlIndependentOfVersion = info.UrlIndependentOfVersion,
                CanBeOfVersion = info.CanBeOfVersion,
                UrlOfVersion = info.UrlOfVersion,
                CanBeOfSelectionInVersion = info.CanBeOfSelectionInVersion,
                UrlOfSelectionInVersion = info.UrlOfSelectionInVersion,
            };
            return Ok(model);
        }
    }
}
