namespace Evvitor.Base.Framework.Services.Hooks
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Newtonsoft.Json;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Utilities;
    using NET = System.Net;

    /// <summary>
    /// Sends a JSON encoded request to any configured HTTP-enabled API endpoint.
    /// The event type can be defined before the request is sent by
    /// branching inside the <see cref="DynamicConfigurationBase.OnServiceHookCalling"/>event.
    /// If the configuration entity defines a selective event type, then that type is used and cannot be overridden.
    /// </summary>
    /// <remarks>
    /// The request is sent for each configured endpoint via
    /// an asynchronous HTTP POST method. The target URL, HTTP headers and
    /// authorization information are supplied in the form of a
    /// <see cref="IItem"/> which has type identifier <b>REST_REQUEST</b>.
    /// </remarks>

    public class ReportHook : IServiceHook
    {
        private const string REQUEST_FACET_VIEW_API_NAME = "ReportTree";

        private const string REQUEST_FACET_VIEW_FALLBACK_API_NAME = "ReportData";

        /// <summary>
        /// Gets the hook type key.
        /// </summary>

        private const string TYPE = "OTX_REPORT_HOOK";

        /// <inheritdoc />
        public string ConfigurationEntityType => TYPE;

        /// <summary>
        /// Creates a web hook configuration item in the provided context.
        /// </summary>
        /// <param name="context">The context within which the hook should be created.</param>
        /// <param name="id">The ID of the new service hook.</param>
        /// <param name="url">The URL of the service the hook should call.</param>
        /// <param name="headers">The HTTP header/value pairs to use.</param>
        /// <param name="eventType">The API name for the event type to trigger the service hook.</param>
        public static IItem Create(IContext context, string id, string url, Dictionary<string, string> headers, string eventType = "AVTX_EVENT_MANUAL")
        {
            // Returns null when the ServiceHooks facet is not configured.
            if (!context.Rules.Facets.TryGetValue("ServiceHooks", out var hookFacet))
            {
                return null;
            }

            var hookToken = ContextToken.CreateContextToken(hookFacet, context, Role.Editor);
            var hookFacetDataSource = hookToken.FacetView.DataSource;

            // The fixed key selects the hook type item under which the new hook is inserted.
            var hookTypeProxy = hookFacetDataSource.GetProxy(hookToken, "2EFB7B53-D8C8-448C-80F6-3D0E3DB51CFA");
            var hookProxy = hookFacetDataSource.Insert(hookToken, hookTypeProxy, "ReportHook", id);

            hookProxy.SetAttributeValue("ATX_REQUEST_URL", url);
            hookProxy.SetAttributeValue("ATX_HOOK_ENABLED", true);
            hookProxy.SetAttributeValue("ATX_HOOK_EVENT_TYPE", CultureInfo.InvariantCulture, eventType);
            hookProxy.SetAttributeValue("ATX_REQUEST_HTTP_METHOD", "Post");
            // The headers are stored as a single connection-string style value, and headers must
            // not be null.
            hookProxy.SetAttributeValue("ATX_REQUEST_HTTP_HEADERS", headers.BuildConnectionString());

            return hookProxy.PrimaryEntity as IItem;
        }

        /// <summary>Deletes the web hook configuration item from the provided context.</summary>
        /// <param name="webHookItem">The web hook to delete.</param>
        public static void Delete(IItem webHookItem)
        {
            webHookItem.DeleteWithConnections();
        }

        /// <summary>
        /// Sends a request which the hook defined by <paramref name="configurationEntity"/> was configured to handle.
        /// </summary>
        /// <param name="context">
        /// The context which calls the service hook.
        /// </param>
        /// <param name="proxy">
        /// The proxy which causes the request.
        /// </param>
        /// <param name="configurationEntity">
        /// The item which configures the request.
        /// </param>
        /// <returns>
        /// If the request fails, <see langword="false"/>, otherwise <see langword="true"/>.
        /// </returns>

        public bool Run(IContext context, ProxyBase proxy, IEntity configurationEntity)
        {
            if (context == null || proxy == null || configurationEntity == null)
            {
                return false;
            }

            if (!context.Rules.Facets.TryGetValue(proxy.FacetType.Name, out var facet))
            {
                return false;
            }

            // Only business and business-relevant facets produce reports; other kinds return false
            // before any JSON is built.
            if (!facet.Type.Kind.In(FacetTypeKind.Business, FacetTypeKind.BusinessRelevant))
            {
                return false;
            }

            var json = GetJson(context, proxy, facet);

            // Returns false when neither report facet view exists, since no JSON can be built
            // then.
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            var eventType = configurationEntity.GetAttributeValue<string>("ATX_HOOK_EVENT_TYPE") ?? "AVTX_EVENT_MANUAL";

            return proxy.CreateEventHttpRequest(
                eventType,
                configurationEntity,
                json,
                "ATX_REQUEST_URL",
                "ATX_REQUEST_HTTP_METHOD",
                "ATX_REQUEST_HTTP_HEADERS",
                "ATX_REQUEST_BASIC_AUTH_USERNAME",
                "ATX_REQUEST_BASIC_AUTH_PASSWORD");
        }

        internal string GetJson(IContext context, ProxyBase proxy, FrameworkServices.BusinessObjects.Facet facet)
        {
            var json = null as string;

            // ReportTree is used only if one of its hierarchical relation types has the proxy's
            // primary type as parent or child.
            if (facet.Type.FacetViews.TryGetValue(REQUEST_FACET_VIEW_API_NAME, out var facetView) &&
                facetView.FacetType.OrderedHierarchicalElementRelationTypes.FirstOrDefault(x => proxy.PrimaryEntityType.Name.In(x.ChildPrimaryType, x.ParentPrimaryType)) == null)
            {
                // fallback if this particular entity does not exist in the tree facetview
                facetView = null;
            }

            // ReportData is the fallback; if it is also missing, json stays null.
            if (facetView == null)
            {   // either the .GetOrderedHierarchicalElementRelationTypes above returned null, or we could not load ReportTree at all
                // in either case the only thing we can do now is to send it the brute and dumb ReportData
                facet.Type.FacetViews.TryGetValue(REQUEST_FACET_VIEW_FALLBACK_API_NAME, out facetView);
            }

            if (facetView != null)
            {
                var token = ContextToken.CreateContextToken(facet, context, Role.Editor, context.Storage.CurrentUserEntity, facetView);
                token = ContextToken.CreateContextTokenWithExtendedFilters(token, "ReportHook");

                // The body always contains one item with attributes, related items, children,
                // content and root path all left out; readers follow the expansion URI for
                // details.
                json = JsonConvert.SerializeObject(
                    new
                    {
                        Count = 1,
                        Items = new ProxyBaseJsonAdapter(
                            token,
                            proxy,
                            new ProxyBaseJsonAdapter.Settings() {
                                IncludeAttributes = false,
                                IncludeRelated = false,
                                IncludeChildren = false,
                                IncludeContent = false,
                                IncludeRootPath = false,
                                ExpansionUriGenerator = (t,p,r)=>$"rest/facets/{(p.FacetType??proxy.FacetType).ApiName}/reporting/{p.PrimaryEntity.OriginKey}?preferredFacetViewKey={facetView.ApiName}"
                            }
                        ).YieldThis()
                    },
                    ProxyBaseJsonSerializer.Settings);
            }

            return json;
        }
    }
}
