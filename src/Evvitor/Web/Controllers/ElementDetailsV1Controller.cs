/*
 * Returns details of an element looked up by origin key, but only when the rules place it in the
 * KnowledgeStructure or Processes facet. A missing token, an unknown key or any other facet ends
 * in NotFound, and the token and facet cases also write a log line with the correlation id. The
 * culture comes from an optional numeric LCID, or else the context's default data culture. A link
 * base is built from the route's storage collection and tenant, and both go into the DetailsModel
 * together with the token and element.
 */
#nullable disable
namespace Evvitor.Web.Controllers
{
  using Binders.Api;
  using Base.Framework.BusinessObjects;
  using Base.Framework.FrameworkServices.Configuration.Rules;
  using Base.Framework.FrameworkServices.Utilities;
  using Helpers;
  using NSwag.Annotations;
  using System.Globalization;
  using System.Net;
  using System.Web;
  using System.Web.Http;
  using System.Web.Http.ModelBinding;
  using System.Web.Http.Description;
  using Base.Framework;
  using Base.Framework.FrameworkServices;
  using Base.WebUtilities;
  using static Evvitor.Web.Models.ElementDetailsV1ControllerModels;

  [RoutePrefix("{storagecollection}/{tenant}/_api/v1/details")]
  [JsonConfiguration]
  [OpenApiTag("Element details Api (Version 1)", Description = "By using this API you can get details of an element in Evvitor.", AddToDocument = true)]
  [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
  public class ElementDetailsV1Controller : ApiController
  {
    /// <summary>
    /// Only elements whose facet type has one of these two names have details.
    /// </summary>
    private const string DOCUMENTS_FACET_NAME = "KnowledgeStructure";
    private const string PROCESSES_FACET_NAME = "Processes";

    [Route("{id}")]
    [HttpGet]
    [SwaggerResponse(HttpStatusCode.OK, typeof(DetailsModel), Description = "OK.")]
    [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.")]
    public IHttpActionResult GetDetails([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id, string lcid = null)
    {
      // "n/a" keeps the log lines readable when the request carries no correlation id.
      string correlationId = ControllerHelpers.GetCorrelationId(Request) ?? "n/a";
      if (token == null)
      {
        LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "ElementDetailsV1Controller.GetDetails. Correlation id: " + correlationId + ": No token found for " + id);
        return NotFound();
      }

      var element = token.Context.Storage.LoadByOriginKey<IEntity>(id);
      if (element == null)
      {
        return NotFound();
      }

      var elementFacet = token.Context.Rules.DetermineFacet(element);
      // A null facet yields null on both comparisons, which matches neither constant, so an
      // element without a facet also ends in NotFound.
      if (elementFacet?.Type.Name != DOCUMENTS_FACET_NAME && elementFacet?.Type.Name != PROCESSES_FACET_NAME)
      {
        LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "ElementDetailsV1Controller.GetDetails. Correlation id: " + correlationId + ": No details found for " + id + ". Facet name was " + elementFacet?.Type?.Name);
        return NotFound();
      }

      var culture = GetCulture(token, lcid);
      return Ok(new DetailsModel(token, element, culture, GetEvvitorUrl()));
    }

    private CultureInfo GetCulture(ContextToken token, string lcid)
    {
      // Null or non-numeric input fails the parse and falls back to the default. For example,
      // "1031" is resolved as LCID 1031, while "de-DE" falls back. A number that is not a known
      // LCID makes GetCultureInfo throw instead of falling back.
      if (int.TryParse(lcid, out int lcidValue))
      {
        return CultureInfo.GetCultureInfo(lcidValue);
      }

      return token.Context.DefaultDataCulture;
    }

    /// <summary>
    /// Returns null whenever route data is missing or lacks the tenant or storage collection value.
    /// </summary>
    private string GetEvvitorUrl()
    {
      if (RequestContext == null)
      {
        return null;
      }

      if (RequestContext.RouteData == null)
      {
        return null;
      }

      if (RequestContext.RouteData.Values.TryGetValue("tenant", out var tenant) && RequestContext.RouteData.Values.TryGetValue("storagecollection", out var storage))
      {
        var httpContext = HttpContext.Current;
        // With no current HttpContext the first slot is null, which string.Format writes as empty,
        // leaving only a relative "storage/tenant" such as "main/t1".
        return string.Format("{0}{1}/{2}", httpContext == null ? null : Helper.GetBaseUrl(httpContext), storage, tenant);
      }

      return null;
    }
  }
}
