/*
 * Returns who subscribes to an element over a versioned HTTP API. The element is loaded by origin
 * key from the bound token's storage, and its subscription information is gathered. The response
 * model is then built with a new token whose view is derived from the subscribing users' entity
 * types.
 */
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using System.Web.Http.Results;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;
using Evvitor.Web.Models;

namespace Evvitor.Web.Controllers
{
    using Evvitor.Base.Framework.Method;

    using NSwag.Annotations;

    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/subscriptions")]
    [JsonConfiguration]
    [OpenApiTag("Element subscriptions Api (Version 1)", Description = "By using this API you can get subscriptions of an element in Evvitor.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class ElementSubscriptionsV1Controller : ApiController
    {
        /// <summary>
        /// Get the subscribers of a specific element
        /// </summary>
        /// <param name="id">Element origin key</param>
        /// <returns>The subscription information</returns>
        [Route("{id}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(SubscriptionInformationModel), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.")]
        public IHttpActionResult GetSubscribersOfElement([OpenApiIgnore, ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id)
        {
            // id is an origin key, and both the storage and the context come from the bound token.
            IEntity element = StorageUtility.LoadByOriginKey<IEntity>(token?.Context.Storage, id);
            Base.Framework.FrameworkServices.Utilities.ElementSubscriptionsExtensions.ElementSubscriptionsInformation subscriptionInformation = Base.Framework.FrameworkServices.Utilities.ElementSubscriptionsExtensions.GetElementSubscriptionsInformation(element, token?.Context);
            // Only a null subscription result gives 404; the loaded entity itself is not checked
            // here.
            if (subscriptionInformation == null)
            {
                return this.NotFound();
            }

            // The bound token is replaced by a user-detail view token with the same context, role
            // and user. Its view is built from the primary entity type name of each subscribed
            // user, and the model is serialized with this new token.
            token = ContextToken.CreateUserDetailViewContextToken(token.Context, token.Role, token.User,
                subscriptionInformation.Users.Select(p => p.PrimaryEntityType.Name));
            SubscriptionInformationModel data = new SubscriptionInformationModel(token, subscriptionInformation);

            return this.Ok(data);
        }
    }
}
