/*
 * Answers a GET for an element's participants within one tenant of one storage collection. It
 * loads the element by origin key, gathers its responsible and users through the element's proxy,
 * and returns them in a model. A missing token or element gives not found, while a missing
 * responsible or an empty user list is only logged. The model is built with the original token, or
 * with one rebuilt for the selected participant's facet when that participant has a facet name.
 */
#nullable disable
namespace Evvitor.Web.Controllers
{
  using Binders.Api;
  using Base.Framework;
  using Base.Framework.BusinessObjects;
  using Base.Framework.FrameworkServices.Configuration.Rules;
  using Base.Framework.FrameworkServices.Utilities;
  using Helpers;
  using Models;
  using NSwag.Annotations;
  using System.Net;
  using System.Web.Http;
  using System.Web.Http.ModelBinding;
  using System.Web.Http.Description;
  using System.Linq;
  using Base.Framework.FrameworkServices;

  [RoutePrefix("{storagecollection}/{tenant}/_api/v1/participants")]
  [JsonConfiguration]
  [OpenApiTag("Element participants Api (Version 1)", Description = "By using this API you can get participants of an element in Evvitor.", AddToDocument = true)]
  [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
  public class ElementParticipantsV1Controller : ApiController
  {
    [Route("{id}")]
    [HttpGet]
    [SwaggerResponse(HttpStatusCode.OK, typeof(ParticipantsInformationModel), Description = "OK.")]
    [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.")]
    public IHttpActionResult GetUsersByPosition([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id)
    {
      // The correlation id is used only in log messages, with "n/a" when the request has none.
      string correlationId = ControllerHelpers.GetCorrelationId(Request) ?? "n/a";
      if (token == null)
      {
        LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "ElementParticipantsV1Controller.GetUsersByPosition. Correlation id: " + correlationId + ": No token found for " + id);
        return NotFound();
      }

      // The route id is looked up as an origin key; when nothing loads, the caller gets not found.
      var element = token.Context.Storage.LoadByOriginKey<IEntity>(id);
      if (element == null)
      {
        return NotFound();
      }

      var elementProxy = ProxyBase.Get(token.Context, element);
      var elementInformation = ElementParticipantsExtensions.GetElementParticipantsInformation(elementProxy);

      // A missing responsible is logged but not treated as an error, so the response is still
      // built.
      if (elementInformation.Responsible is null)
      {
        LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "ElementParticipantsV1Controller.GetUsersByPosition. Correlation id: " + correlationId + ": No responsible for element " + elementProxy.Id + " " + elementProxy.Name);
      }

      if (elementInformation.Users is null || elementInformation.Users.IsEmpty())
      {
        LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "ElementParticipantsV1Controller.GetUsersByPosition. Correlation id: " + correlationId + ": No users for element " + elementProxy.Id + " " + elementProxy.Name);
      }

      ContextToken tokenWithProjectViewOfUser = token;
      // The responsible wins; otherwise the first user is used, and with neither the original
      // token is kept.
      var theSelectedProxy = elementInformation.Responsible ?? elementInformation.Users?.FirstOrDefault();
      // The pattern always binds facetName, even to null, so the null check alone decides the
      // rebuild; with no selected participant the name is null and the original token stays.
      if (theSelectedProxy?.FacetType.Name is var facetName && (facetName != null))
      {
        // The token is rebuilt with the selected participant's facet and its "FullData" view,
        // extended with filters for this element.
        token.Context.Rules.Facets.TryGetValue(facetName, out var responsibleFacet);
        tokenWithProjectViewOfUser = ContextToken.CreateContextTokenWithExtendedFilters(
          ContextToken.CreateContextToken(responsibleFacet, token.Context, view: responsibleFacet.Type.FacetViews["FullData"]), elementProxy);
      }

      // The model gets whichever token was chosen above, so its data is read through that token.
      return Ok(new ParticipantsInformationModel(tokenWithProjectViewOfUser, elementInformation));
    }
  }
}
