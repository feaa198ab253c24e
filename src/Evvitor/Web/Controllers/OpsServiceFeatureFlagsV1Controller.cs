/*
 * Lists the feature-flag entries of the InputsOutputs facet as OpsServiceFeatureFlagV1InfoModel
 * objects, but only while the context has AddFeatureFlagStereotypeToInputsOutputsFeature
 * activated. The single Get action checks the feature, the signed-in principal and the facet's
 * Grid and Detail views, then builds one context token per view under the same role. The Grid-view
 * token drives the filtered proxy query. The Detail-view token resolves each flag's IsInputForApp
 * relations to the ids of the applications or application containers that use it. Link titles,
 * localized texts and ids are then mapped into the response collection.
 */
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.ModelBinding;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Models;
using NSwag.Annotations;
using System.Net;
using System;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// The OpsService FeatureFlags V1 controller class
    /// </summary>
    [JsonConfiguration]
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/opsservice-featureflags")]
    [OpenApiTag("OpsService FeatureFlags V1 API", Description = "The OpsService FeatureFlags V1 API provides access to information about feature flags of the OpsService as modeled in a given storage.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class OpsServiceFeatureFlagsV1Controller : ApiController
    {
        /// <summary>
        /// GET /_api/v1/opsservice-featureflags
        /// </summary>
        [HttpGet]
        [Route("")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<OpsServiceFeatureFlagV1InfoModel>), Description = "The modeled OpsService feature flag information available in the current storage. Localizable information will only be returned in en-US (1033). Data sources: Id=AT_ID, UsedByProductIds=AT_ID of connected OT_APPL_SYS|OTX_APPL_SYS_CONTAINER which have the FF as input, Name=AT_NAME, Description=AT_DESC, InternalDescription=AT_PURP, ResourceUrl=ATX_LINKS entry with title 'resource', InternalResourceUrl=ATX_LINKS entry with title 'internal-resource', VideoUrl=ATX_LINKS entry with title 'video'.")]
        public IHttpActionResult Get([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context)
        {
            // If the flag isn't activated, do not bother someone about this message
            if (!context.ActivatedFeatures.Contains("AddFeatureFlagStereotypeToInputsOutputsFeature"))
            {
                // A 404 makes the endpoint look absent while the feature is off.
                return NotFound();
            }

            // The principal is read from HttpContext.Current rather than the controller's own
            // User, so any principal that is not an EvvitorPrincipal yields 401.
            var user = HttpContext.Current.User as EvvitorPrincipal;
            if (user == null)
            {
                return Unauthorized();
            }

            // Both views are needed below, Grid for the query and Detail for the relation lookup,
            // so a missing facet or view is answered with 500.
            if (!context.Facets.TryGetValue("InputsOutputs", out var inputOutputFacet) || !inputOutputFacet.Type.FacetViews.TryGetValue("Grid", out var gridView) || !inputOutputFacet.Type.FacetViews.TryGetValue("Detail", out var detailView))
            {
                return InternalServerError();
            }

            // Users without the Approver role get Editor tokens; the role is used only for
            // creating the two tokens.
            var role = user.User.IsInRole(Role.Approver) ? Role.Approver : Role.Editor;
            var token = ContextToken.CreateContextToken(inputOutputFacet, context, role, user.User, gridView);
            var detailToken = ContextToken.CreateContextToken(inputOutputFacet, context, role, user.User, detailView);

            // Only objects with that stereotype value and an AT_ID that is not null or whitespace
            // pass, which is where each model's id comes from.
            var viewFilter = And.Combine(
                new ViewAttributeFilter("ATX_STEREO_TYPE", "8E97F67C-71A9-41AB-8B3C-78906AF325E8"),
                new ViewAttributeFilter("AT_ID", null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace));

            // ReSharper disable once PossibleNullReferenceException
            var isInputForAppContext = (RelatedContextBase)detailToken.FacetView.DataSource.GetGroup("IsInputFor").Properties.First(p => p.GroupItem.Key == "IsInputForApp").GroupItem;

            var enUs = System.Globalization.CultureInfo.GetCultureInfo(1033);

            // The query uses the default facet view's data source with the Grid-view token, while
            // the IsInputForApp related context taken from the Detail view is evaluated for every
            // flag with detailToken.
            var proxies = inputOutputFacet.DefaultFacetView.DataSource.GetProxies(token, null, null, null, viewFilter);
            var result = proxies.Select(f =>
            {
                string resourceUrl = null;
                string internalResourceUrl = null;
                string videoUrl = null;
                var links = f.PrimaryEntity.GetAttributeValue<LinksValue>("ATX_LINKS");
                // A missing ATX_LINKS value is treated as an empty link list.
                foreach (var link in links?.Links ?? Array.Empty<Link>())
                {
                    switch (link.Title)
                    {
                        // Titles must match exactly; when two links share a title the later one
                        // wins, and links with other titles are ignored.
                        case "resource":
                            resourceUrl = link.Locator;
                            break;
                        case "internal-resource":
                            internalResourceUrl = link.Locator;
                            break;
                        case "video":
                            videoUrl = link.Locator;
                            break;
                    }
                }

                // Related objects of other types and apps with a blank AT_ID are dropped, so
                // relations to two systems with ids "A" and "" give UsedByProductIds ["A"].
                return new OpsServiceFeatureFlagV1InfoModel(f.PrimaryEntity.GetAttributeValue<string>("AT_ID"), isInputForAppContext.Get(detailToken, f).Where(r => r.PrimaryEntity.Type.In("OT_APPL_SYS", "OTX_APPL_SYS_CONTAINER")).Select(app => app.PrimaryEntity.GetAttributeValue<string>("AT_ID")).Where(id => !string.IsNullOrWhiteSpace(id)).ToArray())
                {
                    // Texts are read in en-US only; Description is additionally converted from
                    // HTML to plain text, while InternalDescription is passed through unchanged.
                    Name = f.PrimaryEntity.GetAttributeValue<string>("AT_NAME", enUs),
                    Description = f.PrimaryEntity.GetAttributeValue<string>("AT_DESC", enUs).HtmlToPlainText(),
                    InternalDescription = f.PrimaryEntity.GetAttributeValue<string>("AT_PURP", enUs),
                    ResourceUrl = resourceUrl,
                    InternalResourceUrl = internalResourceUrl,
                    VideoUrl = videoUrl
                };
            });
            var modelCollection = new ModelCollection<OpsServiceFeatureFlagV1InfoModel>(result);
            return Ok(modelCollection);
        }
    }
}
