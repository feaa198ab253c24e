/*
 * Lists the feature flags of the request context and changes their state. Get loads all features,
 * hides those whose obsolete attribute is true in the default data culture, and wraps the rest as
 * info models. Post hands a non-empty batch of requested states to FeatureFlagHelper and then
 * calls Get, so its response is the full flag list as it stands after the change.
 */
using NSwag.Annotations;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;
using Evvitor.Web.Models;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;

namespace Evvitor.Web.Controllers
{
    [JsonConfiguration]
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/featureflags")]
    [OpenApiTag("Feature flags Api (Version 1)", Description = "By using this API you can manage feature flags.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class FeatureFlagsV1Controller : ApiController
    {
        #region Action Methods

        [Route("")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<FeatureFlagInfoModel>), Description = "OK.")]
        public IHttpActionResult Get([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context)
        {
            var entities = FeatureFlagUtility.GetFeatures(context);
            // The obsolete attribute is read as a bool in the default data culture. Only features
            // where it is true are left out.
            var models = entities
                .Where(x => !StorageUtility.GetAttributeValue<bool>(x, "ATX_FEATURE_IS_OBSOLETE", context.DefaultDataCulture)).Select(
                    feature => new FeatureFlagInfoModel(context, feature));

            // The response wraps the models in a ModelCollection, the same type that the
            // SwaggerResponse attributes declare.
            var retVal = new ModelCollection<FeatureFlagInfoModel>(models);
            return Ok(retVal);
        }

        [Route("")]
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<FeatureFlagInfoModel>), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Unable to change feature flag state.")]
        public IHttpActionResult Post([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, [FromBody]FeatureFlagModel[] requests)
        {
            // A null body and an empty array are both rejected with 400, and no state change is
            // attempted.
            if (requests != null && requests.Length != 0)
            {
                // The whole batch is passed in one call, and no per-flag result is checked here.
                FeatureFlagHelper.ChangeFeatureState(context, requests);
            }
            else
            {
                return BadRequest("There are no Feature flags to change.");
            }

            // Reusing Get makes the POST response identical in shape to a GET, including the
            // obsolete filter, rather than returning only the changed flags.
            return Get(context);
        }

        #endregion
    }
}
