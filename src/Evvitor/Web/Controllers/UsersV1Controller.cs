/*
 * Offers listing, fetching by id and creating user elements of the facet whose type has the API
 * name "Users". Each action answers 400 unless the current user is in the administrator role. Each
 * one reads proxies from the data source of a facet view, through a ContextToken made for the
 * administrator role, and turns them into Element models. Post validates the body and resolves the
 * facet, the element type and a view ("full" if present, else the type's default atomic view). It
 * then hands over to CreateElement, which refuses existing ids and inserts through TryInsertProxy.
 * CreateElement then writes the element, using its id as the origin key, and copies the profile
 * email into the name attribute.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;

namespace Evvitor.Web.Controllers
{
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/users")]
    [JsonConfiguration]
    [OpenApiTag("Users Api (Version 1)", Description = "By using this API you can get, create, update and delete users in Evvitor.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class UsersV1Controller : ApiController
    {
        /// <summary>
        /// Asks the token's facet view data source for a proxy by id and reports whether one came
        /// back. CreateElement uses it to refuse ids that already exist.
        /// </summary>
        private static bool TryGetProxy(string id, out ProxyBase proxy, ContextToken token)
        {
            proxy = token.FacetView.DataSource.GetProxy(token, id);
            return proxy != null;
        }

        /// <summary>
        /// API name of the facet type. FacetTypesByApiName maps it to the facet type, whose Name
        /// then selects the context's facet.
        /// </summary>
        private const string FACET_TYPE = "Users";

        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "No user data found.")]
        public IHttpActionResult GetAllUsers([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context,
            [FromUri] int page = 1, [FromUri] int pageSize = 50, [FromUri] string pageSelectionKey = null)
        {
            // Answers 400 when the rule set has no facet type under that API name, or when the
            // context has no facet of that type.
            if (!context.RuleSet.FacetTypesByApiName.TryGetValue(FACET_TYPE, out FacetType facetType) || !context.Facets.TryGetValue(facetType.Name, out Facet facet))
            {
                return this.BadRequest("The facet name was missing or is not valid.");
            }

            var currentUser = context.Storage.CurrentUserEntity;

            if (!currentUser.IsInRole(Role.Administrator))
            {
                return this.BadRequest("The role of the user must be at least administrator.");
            }

            // The listing always reads through the facet type's "FullData" view, with the
            // administrator role and the current user.
            var token = ContextToken.CreateContextToken(facet, context, Role.Administrator, currentUser, facet.Type.FacetViews["FullData"]);

            // pageSelectionKey defaults to null. Whatever LoadByOriginKey returns for it becomes
            // the paging's SelectedEntity.
            var pageSelectionEntity = token.Context.Storage.LoadByOriginKey<IEntity>(pageSelectionKey);

            // Paging is built only when both values are non-zero. For example, page=2 and
            // pageSize=50 request the second block of 50, while page=0 or pageSize=0 pass null,
            // and GetProxies then gets no paging. Negative values pass through unchanged.
            var paging = pageSize != 0 && page != 0 ? new Paging { Page = page, PageSize = pageSize, SelectedEntity = pageSelectionEntity } : null;

            if (token == null)
            {
                Helpers.ControllerHelpers.LogWithCorrelationId(Request, TraceEventType.Information, "No token found.", nameof(GetAllUsers));

                return NotFound();
            }

            var elementSettings = new ElementSettings { ResolveAttributes = true };

            //Load all the proxies.
            var proxies = token.FacetView.DataSource.GetProxies(token, null, paging);
            // A null or empty result answers 404 rather than an empty collection.
            if ((proxies == null) || !proxies.Any())
            {
                Helpers.ControllerHelpers.LogWithCorrelationId(Request, TraceEventType.Information, "No data found.", nameof(GetAllUsers));

                return NotFound();
            }

            // Each proxy becomes an Element with its attributes resolved. The Select runs when
            // ModelCollection enumerates it.
            var result = proxies.CheckNull().Select(p => Element.FromProxy(token, p, elementSettings));

            var userElements = new ModelCollection<Element>(result);

            return Ok(userElements);
        }

        [Route("{id}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "User not found.")]
        public IHttpActionResult GetUserById([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id)
        {
            if (token == null)
            {
                Helpers.ControllerHelpers.LogWithCorrelationId(Request, TraceEventType.Information, "No token found for " + id, nameof(GetUserById));

                return NotFound();
            }

            var currentUser = token.Context.Storage.CurrentUserEntity;

            if (!currentUser.IsInRole(Role.Administrator))
            {
                return this.BadRequest("The role of the user must be at least administrator.");
            }

            var elementSettings = new ElementSettings { ResolveAttributes = true };
            var proxy = token.FacetView.DataSource.GetProxy(token, id);

            if (proxy == null)
            {
                Helpers.ControllerHelpers.LogWithCorrelationId(Request, TraceEventType.Information, "No data found for " + id, nameof(GetUserById));

                return NotFound();
            }
            else
            {
                var result = Element.FromProxy(token, proxy, elementSettings);
                return Ok(result);
            }
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Element), Description = "User couldn't be created.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Element), Description = "Request is missing vital data.")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(Element), Description = "The user has no rights to perform the action.")]
        public async Task<IHttpActionResult> Post([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, [FromBody] Element element)
        {
            // When model binding yields no element, the body is read again as a string and
            // deserialized with Json.NET. Any parse failure answers a bare 400.
            if (element == null)
            {
                try
                {
                    var jsonString = await Request.Content.ReadAsStringAsync();
                    element = Newtonsoft.Json.JsonConvert.DeserializeObject<Element>(jsonString);
                }
                catch
                {
                    return BadRequest();
                }
            }

            // The id must parse as a GUID. For example, "3f2504e0-4f89-11d3-9a0c-0305e82c3301"
            // passes, and "user1", empty or whitespace answer 400.
            if (element == null || string.IsNullOrWhiteSpace(element.Id) || !Guid.TryParse(element.Id, out var _))
            {
                // Element Id should be a GUID as we will write it to the OriginKey.
                return BadRequest();
            }

            // The element type is named by its API name in the element's properties and is
            // resolved below through ElementTypesByApiName.
            var elementTypeName = element.Properties.Type;

            //Validate request.
            if (!context.RuleSet.FacetTypesByApiName.TryGetValue(FACET_TYPE, out FacetType facetType) || !context.Facets.TryGetValue(facetType.Name, out Facet facet))
            {
                return this.BadRequest("The facet name was missing or is not valid.");
            }

            if (string.IsNullOrEmpty(elementTypeName) || !context.RuleSet.ElementTypesByApiName.TryGetValue(elementTypeName, out var elementType))
            {
                return this.BadRequest("The element type name was missing or is not valid.");
            }

            var currentUser = context.Storage.CurrentUserEntity;

            // The role is checked after the facet and element type are resolved, so a bad type
            // name answers 400 before the role is checked.
            if (!currentUser.IsInRole(Role.Administrator))
            {
                return this.BadRequest("The role of the user must be at least administrator.");
            }

            //Prepare Create
            var token = ContextToken.CreateContextToken(facet, context, Role.Administrator, currentUser, facet.Type.FacetViewsByApiName.TryGetValue("full", out FacetView facetView) ? facetView : elementType.DefaultAtomicFacetView);

            //Do Create
            element = CreateElement(element, elementType, token);

            //Compile response.
            if (element == null)
            {
                // CreateElement returns null both for an id that already exists and for a refused
                // or failed insert, and both answer 500.
                return InternalServerError();
            }
            else
            {
                var response = Request.CreateResponse(HttpStatusCode.Created);
                // Trailing slashes are trimmed from the base URL, and then "/v1/users/" and the id
                // are appended. For example, base "X/" with id "abc" gives "X/v1/users/abc". The
                // id is the one on the element rebuilt from the new proxy.
                response.Headers.Location = new Uri(string.Concat(context.EvvitorWebApiBaseUrl.TrimEnd('/'), "/v1/users/", element.Id));

                return ResponseMessage(response);
            }
        }

        /// <summary>
        /// Order matters. The existence check comes first so an existing user is never overwritten,
        /// then the insert. The write sets the origin key to the request id and afterwards the rest
        /// of the element. Last comes the name fix-up.
        /// </summary>
        private Element CreateElement(Element element, ElementType elementType, ContextToken token)
        {
            //Check if the element exists. If -> skip insert
            if (TryGetProxy(element.Id, out var proxy, token))
            {
                // An existing proxy with this id returns null without any update.
                return null;
            }

            //Create
            if (!TryInsertProxy(token, elementType, out proxy))
            {
                return null;
            }

            //Write
            proxy.PrimaryEntity.OriginKey = element.Id;
            // OriginKey already holds the request GUID here; WriteToProxy then writes the
            // element's data into the new proxy.
            element.WriteToProxy(token, proxy);


            // Sets the name attribute to the ATX_PROFILE_EMAIL attribute value, read with
            // invariant culture, overwriting any name the element wrote.
            Base.Framework.FrameworkServices.Utilities.StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "application/x-property.Name", Base.Framework.FrameworkServices.Utilities.StorageUtility.GetAttributeValue(proxy.PrimaryEntity, "ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture));
            
            //Return
            element = Element.FromProxy(token, proxy);

            // Returns the element rebuilt from the stored proxy with default settings, not the
            // request body.
            return element;
        }

        /// <summary>
        /// Calls Insert only after CanInsert allows the element type. It returns false, with proxy
        /// null, when insertion is refused or Insert returns null.
        /// </summary>
        private bool TryInsertProxy(ContextToken token, ElementType elementType, out ProxyBase proxy)
        {
            proxy = null;
            if (!token.FacetView.DataSource.CanInsert(token, null, elementType.Name))
            {
                return false;
            }
            proxy = token.FacetView.DataSource.Insert(token, null, elementType.Name, elementType.Name);
            return proxy != null;
        }
    }
}
