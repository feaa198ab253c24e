/*
 * Lets a client step from an element, given by origin key, to its children or its parent. Each
 * action first makes its own JSON formatter for the requested null handling, then loads the entity
 * and returns 404 when it is missing. After that it sets the thread's culture from lcid and builds
 * proxies. Results are serialized with that formatter, either as PowerPlatformElement models or,
 * for children, as id-only objects.
 */
namespace Evvitor.Web.Controllers
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Web.Http;
    using System.Web.Http.ModelBinding;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
    using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.PowerPlatformApi;
    using Evvitor.Web.Binders.Api;
    using NSwag.Annotations;
    using OpenApiIgnoreAttribute = NSwag.Annotations.OpenApiIgnoreAttribute;
    using Formatting = Newtonsoft.Json.Formatting;

    [RoutePrefix("{storagecollection}/{tenant}/_api/v2/powerplatform/elements")]
    [JsonConfiguration]
    [OpenApiTag("Power Platform Api (Version 2, Preview)", Description = "By using this API you can get data optimized for Microsoft Power Platform.", // nswag
        DocumentationDescription = "Documentation",
        DocumentationUrl = "https://docs.example/developer/rest-api/overview/powerplatform-api/", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class PowerPlatformV2Controller : ApiController
    {
        #region Methods


        /// <summary>
        /// Uses the culture of lcid, or the context's default data culture when lcid is null or its
        /// culture is not among the context's DataCultures. Both the current culture and the UI
        /// culture are set, so everything built afterwards in the request uses it.
        /// </summary>
        private static void SetCulture(ContextToken token, int? lcid)
        {
            var cultureInfo = lcid != null ? CultureInfo.GetCultureInfo((int)lcid) : token.Context.DefaultDataCulture;
            if (!token.Context.DataCultures.Contains(cultureInfo))
            {
                cultureInfo = token.Context.DefaultDataCulture;
            }

            CultureInfo.CurrentCulture = cultureInfo;
            CultureInfo.CurrentUICulture = cultureInfo;
        }

        [HttpGet]
        [Route("{id}/children")]
        [SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(PowerPlatformElement), Description = "OK.")]
        [SwaggerResponse(System.Net.HttpStatusCode.NotFound, typeof(PowerPlatformElement), Description = "Element not found.")]
        public IHttpActionResult GetChildren(
            [OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
            string id,
            [FromUri] bool onlyIds = true,
            [FromUri] int? lcid = null,
            [FromUri] string view = null,
            [FromUri]bool includeNull = false)
        {
            // Makes the formatter this action's response is written with.
            this.SetNullvalueHandling(includeNull);
            // The id is an origin key, and an unknown id returns 404 before the culture is
            // changed.
            var entity = StorageUtility.LoadByOriginKey<IEntity>(token?.Context.Storage, id);
            if (entity == null)
            {
                return this.NotFound();
            }

            // Runs before any proxy or model is built, so they are all created under the chosen
            // culture.
            SetCulture(token, lcid);

            var proxy = ProxyBase.Get(token.Context, entity);
            // ResolveChildren makes Element.FromProxy fill Children; only the children's version
            // ids are used from it.
            var settings = new ElementSettings()
            {
                ResolveChildren = true,
            };

            var element = Element.FromProxy(token, proxy, settings);
            // Each version id is later passed to LoadByOriginKey as an origin key.
            var elementIds = element.Children.Select(e => e.Properties.VersionId).ToList();
            // An element without children also returns 404, the same as an unknown id.
            if (elementIds.IsEmpty())
            {
                return this.NotFound();
            }

            var items = new List<object>();

            foreach (var elementId in elementIds)
            {
                object res = null;
                // With the default onlyIds, each child becomes an object with just "id"; otherwise
                // each child is loaded and mapped to a full model.
                if (onlyIds)
                {
                    res = new Dictionary<string, string>
                    {
                        { "id", elementId },
                    };
                }
                else
                {
                    var childEntity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, elementId);
                    var subProxy = ProxyBase.Get(token.Context, childEntity);
                    res = new PowerPlatformElement(token, subProxy, includeNull);
                }

                items.Add(res);
            }

           // Uses this request's formatter, so includeNull controls the output.
           return this.Content(System.Net.HttpStatusCode.OK, items, this.jsonFormatter);
        }

        [HttpGet]
        [Route("{id}/parent")]
        [SwaggerResponse(System.Net.HttpStatusCode.OK, typeof(PowerPlatformElement), Description = "OK.")]
        [SwaggerResponse(System.Net.HttpStatusCode.NotFound, typeof(PowerPlatformElement), Description = "Element not found.")]
        public IHttpActionResult GetParent(
           [OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
           string id,
           [FromUri] int? lcid = null,
           [FromUri] string view = null,
           [FromUri]bool includeNull = false)
        {
            this.SetNullvalueHandling(includeNull);
            var entity = StorageUtility.LoadByOriginKey<IEntity>(token?.Context.Storage, id);
            if (entity == null)
            {
                return this.NotFound();
            }

            SetCulture(token, lcid);

            var proxy = ProxyBase.Get(token.Context, entity);
            // The parent comes from the data source of the token's facet view, so the view bound
            // to the token decides which element counts as the parent.
            var parent = token.FacetView.DataSource.GetParentProxy(token, proxy);

            if (parent == null)
            {
                return this.NotFound();
            }

            // includeNull is passed to the model as well as set on the formatter.
            var element = new PowerPlatformElement(token, parent, includeNull);

            return this.Content(System.Net.HttpStatusCode.OK, element, this.jsonFormatter);
        }

        /// <summary>
        /// Holds this request's formatter, which SetNullvalueHandling sets and which must run
        /// before Content reads it.
        /// </summary>
        private System.Net.Http.Formatting.JsonMediaTypeFormatter jsonFormatter;

        /// <summary>
        /// Makes this request's own JSON formatter, whose null handling follows the request; the
        /// configuration's formatters and the shared default settings are left as they are, as
        /// other requests read them.
        /// </summary>
        private void SetNullvalueHandling(bool includeNull)
        {
            // Include writes properties that are null, while Ignore leaves them out; because
            // includeNull defaults to false, nulls are left out unless the client asks for them.
            var settings = new DefaultJsonSerializerSettings
            {
                NullValueHandling = includeNull ? Newtonsoft.Json.NullValueHandling.Include : Newtonsoft.Json.NullValueHandling.Ignore,
            };
            this.jsonFormatter = new System.Net.Http.Formatting.JsonMediaTypeFormatter()
            {
                SerializerSettings = settings,
            };
        }
        #endregion
    }
}
