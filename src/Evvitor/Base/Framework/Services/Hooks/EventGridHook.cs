namespace Evvitor.Base.Framework.Services.Hooks
{
    using System;
    using System.Net;
    using CloudNative.CloudEvents;
    using Newtonsoft.Json;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Utilities;

    /// <summary>
    /// Sends a POST request to an Azure Event Grid Topic or Subscription.
    /// The event type can be defined before the request is sent by
    /// branching inside the <see cref="DynamicConfigurationBase.OnServiceHookCalling"/>event.
    /// If the configuration entity defines a selective event type, then that type is used and cannot be overridden.
    /// </summary>

    public class EventGridHook : IServiceHook
    {
        /// <summary>
        /// Gets the hook type key.
        /// </summary>

        public string ConfigurationEntityType => "OTX_EVENT_GRID_HOOK";

        /// <summary>
        /// Sends a POST request which causes an event to be sent to an Azure Event Grid Topic
        /// or Subscription defined by <paramref name="configurationEntity"/>.
        /// </summary>
        /// <param name="context">
        /// The context which calls the service hook.
        /// </param>
        /// <param name="proxy">
        /// The proxy which causes the request.
        /// </param>
        /// <param name="eventGridEvent">
        /// The message to send to Event Grid. Do not serialize it to json as it will be done
        /// by this method.
        /// </param>
        /// <param name="configurationEntity">
        /// The item which configures the request.
        /// </param>
        /// <returns>
        /// If the request fails, <see langword="false"/>, otherwise <see langword="true"/>.
        /// </returns>
        private static bool CreateAndSendEvent(
            IContext context,
            ProxyBase proxy,
            EventGridEvent eventGridEvent,
            IEntity configurationEntity)
        {
            // The URL and the key both go through the proxy's formatting and then a decryption
            // attempt, so a configured value may be a template or an encrypted string.
            var url = CryptoUtility.TryDecrypt(proxy.Format(StorageUtility.GetAttributeValue<string>(configurationEntity, "ATX_URL")));
            var topicKey = CryptoUtility.TryDecrypt(proxy.Format(StorageUtility.GetAttributeValue<string>(configurationEntity, "ATX_AUTH_TOKEN")));

            // The event is wrapped in a one-element array because the body is serialized as a JSON
            // array, not a single object.
            var data = JsonConvert.SerializeObject(new[] { eventGridEvent });

            var requestBodyBytes = System.Text.Encoding.UTF8.GetBytes(data);

            if ("https://null".Equals(url, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var httpWebRequest = WebRequest.CreateHttp(url);

            httpWebRequest.Method = HttpVerbs.Post.ToString();
            // Content length starts at zero so a request with no body is still well formed; it is
            // replaced below when there are bytes to write.
            httpWebRequest.ContentLength = 0;
            httpWebRequest.UserAgent = "Evvitor Event";
            // The topic key travels in the "aeg-sas-key" header rather than as basic or bearer
            // authorization.
            httpWebRequest.Headers.Add("aeg-sas-key", topicKey);

            try
            {
                if (requestBodyBytes != null && requestBodyBytes.Length > 0)
                {
                    httpWebRequest.ContentType = "application/json; charset=UTF-8";
                    httpWebRequest.Accept = "application/json";

                    httpWebRequest.ContentLength = requestBodyBytes.Length;
                    using (var stream = httpWebRequest.GetRequestStream())
                    {
                        stream.Write(requestBodyBytes, 0, requestBodyBytes.Length);
                    }
                }

                // Only 200 and 202 count as success; any other status that reaches here is logged
                // and ends in false.
                using (var response = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode.In(HttpStatusCode.OK, HttpStatusCode.Accepted))
                    {
                        return true;
                    }

                    var body = "no body";
                    var responseMessage = (string)null;

                    try
                    {
                        using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            var responseMessageText = reader.ReadToEnd().Trim();

                            if (!string.IsNullOrEmpty(responseMessageText))
                            {
                                body = "with body ";
                                // Response text of 256 characters or more is cut to its first 256
                                // characters and marked with "[...]", so a 1000-character error
                                // body logs as 256 characters plus the marker.
                                responseMessage = $"'{(responseMessageText.Length < 256 ? responseMessageText : responseMessageText.Substring(0, 256) + "[...]")}')";
                            }
                        }
                    }
                    finally
                    {
                        // log event
                        context.EventLog.LogError(
                            0,
                            "Event HTTP request call: Returned StatusCode '{StatusCode}', {Message}{Body}, URL '{Url}'",
                            response.StatusCode,
                            body,
                            responseMessage,
                            url);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network failures and non-success statuses that the runtime raises as exceptions
                // end up here and return false.
                ex.LogException(0, "Event HTTP request call: " + ex.Message + " for URL '" + url + "'");

                // The event data and data version are logged only at verbose level, which keeps
                // payloads out of normal logs.
                context.EventLog.LogEvent(null, System.Diagnostics.TraceEventType.Verbose, 0, "CreateAndSendEvent.Json: {0}", eventGridEvent.Data.ToString());
                context.EventLog.LogEvent(null, System.Diagnostics.TraceEventType.Verbose, 0, "CreateAndSendEvent.DataVersion: {0}", eventGridEvent.DataVersion);
            }

            return false;
        }

        /// <summary>
        /// Builds a subject such as "ElementType=X;Stereotype=Y;Id=Z"; the stereotype part appears
        /// only when the proxy has one.
        /// </summary>
        private static string GetEventGridSubject(ProxyBase proxy)
        {
            var location = new System.Text.StringBuilder();
            location.Append("ElementType=");
            location.Append(proxy.ElementType.GetApiName(proxy.Storage));

            var st = proxy.GetStereoType();
            if (st != null)
            {
                location.Append(";Stereotype=");
                // The stereotype's AT_ID value is preferred, and its origin key is used when AT_ID
                // is null.
                location.Append(st.GetAttributeValue("AT_ID", System.Globalization.CultureInfo.InvariantCulture) ?? st.OriginKey);
            }

            location.Append(";Id=");
            location.Append(proxy.Id);

            return location.ToString();
        }

        /// <summary>
        /// Runs a process which causes an event to be sent to an Azure Event Grid Topic
        /// or Subscription defined by <paramref name="configurationEntity"/>.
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
            // Validate validity, element type
            var validElementType = configurationEntity.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE");

            // A hook limited to another element type returns true, so a mismatch is treated as
            // nothing to do rather than a failure.
            if (!string.IsNullOrWhiteSpace(validElementType) &&
                !StringComparer.OrdinalIgnoreCase.Equals(validElementType, proxy.ElementType.Name))
            {
                return true;
            }

            var validFacet = configurationEntity.GetAttributeValue<string>("ATX_VALID_FOR_FACET");

            if (string.IsNullOrWhiteSpace(validFacet))
            {
                // With no configured facet, only business facets fall back to the proxy's own
                // facet; any other kind returns false.
                if (proxy.FacetType.Kind != FacetTypeKind.Business)
                {
                    return false;
                }
                else
                {
                    validFacet = proxy.FacetType.Name;
                }
            }

            if (!context.Rules.Facets.TryGetValue(validFacet, out var facet))
            {
                return false;
            }

            var json = null as string;
            var subject = null as string;

            // obtain JSON for embedding in the "data" event grid element
            var facetViewName = configurationEntity.GetAttributeValue<string>("ATX_REQUEST_FACETVIEW") ?? "Detail";

            if (!string.IsNullOrWhiteSpace(facetViewName))
            {
                if (facet.Type.FacetViews.TryGetValue(facetViewName, out var facetView))
                {
                    var token = ContextToken.CreateContextToken(facet, context, Role.Editor, context.Storage.CurrentUserEntity, facetView, default);
                    token = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy, new[] { "EventGridHook" });

                    json = ServiceHookUtility.SerializeToJson(token, proxy, configurationEntity, out subject);
                }
            }

            // invoke the hook
            var hookEventType = configurationEntity.GetAttributeValue<string>("ATX_HOOK_EVENT_TYPE") ?? "AVTX_EVENT_MANUAL";

            // A known event type value is swapped for its API name when it has one; otherwise the
            // configured key is sent unchanged.
            if (context.Method.ValueTypes.TryGetValue(hookEventType, out var valueType))
            {
                if (valueType.TryGetApiName(context.Storage, out var apiName))
                {
                    hookEventType = apiName;
                }
            }

            EventGridEvent eventGridEvent = null;
            var dataVersion = configurationEntity.GetAttributeValue<string>("ATX_CLOUD_EVENT_VERSION", "AVTX_CLOUD_EVENT_VERSION_01");

            // Only the exact value AVTX_CLOUD_EVENT_VERSION_10 selects CloudEvents 1.0; any other
            // value, or a missing one, uses 0.1.
            if (dataVersion == "AVTX_CLOUD_EVENT_VERSION_10")
            {
                var jsonNode = WebRequestUtility.SerializeCloudEvent(context, hookEventType, json, CloudEventsSpecVersion.V1_0, out _);
                // In the 1.0 branch the data content type is passed as null, and the content type
                // returned by serialization is discarded.
                eventGridEvent = new EventGridEvent(GetEventGridSubject(proxy), hookEventType, null, jsonNode, subject);
            }
            else
            {
                var payload = WebRequestUtility.SerializeCloudEvent(context, hookEventType, json, null, out var dataContentType);
                eventGridEvent = new EventGridEvent(GetEventGridSubject(proxy), hookEventType, dataContentType, payload, subject);
            }

            return CreateAndSendEvent(context, proxy, eventGridEvent, configurationEntity);
        }
    }
}
