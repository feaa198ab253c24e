/*
 * Web API under each tenant's _api/v1/webhooks route that creates and deletes webhook elements
 * held in the ServiceHooks facet's TreeList view. Both actions build a Viewer-role context token
 * for that view and work through its data source. Creation resolves a fixed parent, checks
 * CanInsert and inserts a named element, after which InsertProxy writes its attributes inside a
 * storage transaction. Deletion resolves the element by id, checks CanRemove and then removes it.
 * API names from the request body are translated to internal names through the context's lookup
 * tables, and unknown names are skipped without an error.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Models;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;
using System.Linq;
using System.Globalization;

namespace Evvitor.Web.Controllers
{
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/webhooks")]
    [JsonConfiguration]
    [OpenApiTag("WebHook Api (Version 1)", Description = "By using this API you can create a webhook.", AddToDocument = true)]
    [OpenApiTag("MinofenInternalApi", AddToDocument = false)]
    public class WebHookV1Controller : ApiController
    {
        /// <summary>
        /// Key of the parent element under which every new webhook is inserted; if the data source
        /// cannot resolve it, CreateWebHook answers 404.
        /// </summary>
        private const string PARENT_ID = "2EFB7B53-D8C8-448C-80F6-3D0E3DB51CFA";

        /// <summary>
        /// Element type name passed to both CanInsert and Insert, so the permission check and the
        /// insert concern the same type.
        /// </summary>
        private const string WEBHOOK_ELEMENT_TYPE = "WebHook";

        /// <summary>
        /// Create a new webhook.
        /// </summary>
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(WebHookCreationResponse), Description = "WebHook creations successful.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "WebHook not found.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Incorrect parameters passed.")]
        public IHttpActionResult CreateWebHook([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))]IContext context, [FromBody]WebHookModel model)
        {
            // A missing body and a blank name are both rejected before any headers are read or any
            // storage access happens.
            if (model == null)
            {
                return this.BadRequest("No element was specified in the request body.");
            }

            if (string.IsNullOrWhiteSpace(model.Name))
            {
                return this.BadRequest("No name was given.");
            }

            // Evaluate headers and replace content based on <Headername> pattern
            foreach (var header in Request.Headers)
            {
                // Each header's values are joined with commas, and the replacement is
                // case-sensitive on the exact header key; with X-Team values "a" and "b", the name
                // "hook <X-Team>" becomes "hook a,b".
                model.Name = model.Name.Replace(@"<" + header.Key + ">", string.Join(",", header.Value));
            }

            // Both the ServiceHooks facet and its TreeList view must exist; if either is missing,
            // the request gets 400.
            if (!context.Rules.Facets.TryGetValue("ServiceHooks", out Facet facet) ||
                !facet.Type.FacetViews.TryGetValue("TreeList", out FacetView treeListView))
            {
                return BadRequest("ServiceHooks unavailable");
            }

            var token = ContextToken.CreateContextToken(facet, context, Role.Viewer, null, treeListView);

            var parent = token.FacetView.DataSource.GetProxy(token, PARENT_ID);

            if (parent == null)
            {
                return NotFound();
            }

            // Permission is checked against the parent before inserting, and a null result from
            // Insert is reported with the same 400 message.
            var canInsert = token.FacetView.DataSource.CanInsert(token, parent, WEBHOOK_ELEMENT_TYPE);
            if (!canInsert)
            {
                return BadRequest("Its not possible to create a webhook element.");
            }

            var insertedProxy = token.FacetView.DataSource.Insert(token, parent, WEBHOOK_ELEMENT_TYPE, model.Name);

            if (insertedProxy == null)
            {
                return BadRequest("Its not possible to create a webhook element.");
            }

            // Attributes are written in a second step after the insert; InsertProxy returns the
            // same proxy it was given.
            insertedProxy = InsertProxy(insertedProxy, model, context);

            // Trailing slashes are trimmed before the path is appended, so a base of "base/" and
            // id 42 give "base/_api/v1/webhooks/42"; a null base URL leaves only
            // "/_api/v1/webhooks/42", because concatenating null yields an empty string.
            var readResponse = new WebHookCreationResponse
            {
                Id = insertedProxy.Id,
                Url = context?.EvvitorWebAppUrl?.TrimEnd('/') + "/_api/v1/webhooks/" + insertedProxy.Id
            };

            return Ok(readResponse);
        }

        /// <summary>
        /// Delete a specific webhook.
        /// </summary>
        [HttpDelete]
        [Route("{id}")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "WebHook successfully deleted.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "WebHook Service unavailable.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "WebHook not found.")]
        public IHttpActionResult Delete([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))]IContext context, string id)
        {
            // A blank id is reported as 404 rather than 400.
            if (string.IsNullOrWhiteSpace(id))
            {
                return this.NotFound();
            }

            if (!context.Rules.Facets.TryGetValue("ServiceHooks", out Facet facet) ||
                !facet.Type.FacetViews.TryGetValue("TreeList", out FacetView treeListView))
            {
                return BadRequest("ServiceHooks unavailable");
            }

            // Uses the same facet, view and Viewer-role token as creation, so both actions work on
            // the same data source.
            var token = ContextToken.CreateContextToken(facet, context, Role.Viewer, null, treeListView);

            var proxy = token.FacetView.DataSource.GetProxy(token, id);

            if (proxy == null)
            {
                return this.NotFound();
            }

            // A false result from CanRemove or from Remove each gets 400 with its own message;
            // success returns Ok() with no content.
            var canRemove = token.FacetView.DataSource.CanRemove(token, proxy);
            if (!canRemove)
            {
                return BadRequest("Cannot remove the hook");
            }

            var removed = token.FacetView.DataSource.Remove(token, proxy);

            if (!removed)
            {
                return BadRequest("Removal not successful");
            }

            return this.Ok();
        }

        /// <summary>
        /// Every attribute write happens inside one TransactionScope on the context's storage, and
        /// Commit is called only after the last write.
        /// </summary>
        private ProxyBase InsertProxy(ProxyBase proxy, WebHookModel model, IContext context)
        {
            using (var transactionScope = new TransactionScope(context.Storage))
            {
                // The event's API name is translated through Method.ValueTypesByApiName and stored
                // by its internal Name; a blank or unknown event leaves the attribute unset.
                if (!string.IsNullOrWhiteSpace(model.Event) &&
                    context.Method.ValueTypesByApiName.TryGetValue(model.Event, out ISelectableValue eventType))
                {
                    proxy.SetAttributeValue("ATX_HOOK_EVENT_TYPE", CultureInfo.InvariantCulture, eventType.Name);
                }

                // Activated, Url, Method and Headers are written as given, with no lookup and no
                // check.
                proxy.SetAttributeValue("ATX_HOOK_ENABLED", CultureInfo.InvariantCulture, model.Activated);

                // Element type and DataToSend are only considered when the facet resolves, and
                // state only when the element type also resolves; with a valid facet, an unknown
                // type and a valid state, the state is not stored.
                if (!string.IsNullOrWhiteSpace(model.Facet) && context.RuleSet.FacetTypesByApiName.TryGetValue(model.Facet, out FacetType facetType))
                {
                    proxy.SetAttributeValue("ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture, facetType.Name);

                    if (!string.IsNullOrWhiteSpace(model.Type) && context.RuleSet.ElementTypesByApiName.TryGetValue(model.Type, out ElementType elementType))
                    {
                        proxy.SetAttributeValue("ATX_VALID_FOR_ELEMENT_TYPE", CultureInfo.InvariantCulture, elementType.Name);

                        if (!string.IsNullOrWhiteSpace(model.State) && context.Method.ValueTypesByApiName.TryGetValue(model.State, out ISelectableValue stateType))
                        {
                            proxy.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, stateType.Name);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(model.DataToSend) && facetType.FacetViewsByApiName.TryGetValue(model.DataToSend, out FacetView facetViewType))
                    {
                        // The facet view is looked up by API name within the resolved facet type
                        // and stored by its Key, not by its Name.
                        proxy.SetAttributeValue("ATX_REQUEST_FACETVIEW", CultureInfo.InvariantCulture, facetViewType.Key);
                    }
                }

                // These three flags are fixed for every webhook created here and are not taken
                // from the model.
                proxy.SetAttributeValue("ATX_HOOK_INCLUDE_ROOT_PATH", CultureInfo.InvariantCulture, true);
                proxy.SetAttributeValue("ATX_HOOK_ADD_CREATION_ID", CultureInfo.InvariantCulture, false);
                proxy.SetAttributeValue("ATX_HOOK_ADD_STATE", CultureInfo.InvariantCulture, true);

                if (!string.IsNullOrWhiteSpace(model.Format) && context.Method.ValueTypesByApiName.TryGetValue(model.Format, out ISelectableValue format))
                {
                    proxy.SetAttributeValue("ATX_DATA_FORMAT", CultureInfo.InvariantCulture, format.Name);
                }

                if (!string.IsNullOrWhiteSpace(model.EventVersion) && context.Method.ValueTypesByApiName.TryGetValue(model.EventVersion, out ISelectableValue version))
                {
                    proxy.SetAttributeValue("ATX_CLOUD_EVENT_VERSION", CultureInfo.InvariantCulture, version.Name);
                }

                proxy.SetAttributeValue("ATX_REQUEST_URL", CultureInfo.InvariantCulture, model.Url);

                proxy.SetAttributeValue("ATX_REQUEST_HTTP_METHOD", CultureInfo.InvariantCulture, model.Method);

                proxy.SetAttributeValue("ATX_REQUEST_HTTP_HEADERS", CultureInfo.InvariantCulture, model.Headers);

                transactionScope.Commit();

                return proxy;
            }
        }
    }
}
