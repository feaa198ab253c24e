/*
 * Forwards text generation and proposal requests to a remote service whose URL comes from the
 * context's server lookup for "service-openai". Each public method builds a new Refit client
 * through TryCreateClient, blocks on the call and returns the response content. It returns null
 * when no URL is configured or when the status is not successful, and failed calls are logged to
 * the system event log with the request URI. Exceptions thrown by the call itself are not caught
 * here and reach the caller.
 */
using Refit;
using Evvitor.Api.Clients.OpenAiService;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OpenAiService;
using Evvitor.Base.Framework.Services.OpenAiService.Models;

namespace Evvitor.Web.Services
{
    public class OpenAiService : IOpenAiService
    {
        /// <summary>
        /// A null context throws. A missing server or an empty URL returns false with a null
        /// client, which the public methods turn into a null result.
        /// </summary>
        private static bool TryCreateClient(IContext context, out IOpenAiServiceApi openAiServiceApi)
        {
            openAiServiceApi = null;

            if (context == null)
            {
                throw new ParameterException(nameof(context), nameof(TryCreateClient));
            }

            var server = context.GetServer("service-openai");
            var url = server?.Url;

            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // No client is cached, so every call repeats the server lookup and builds a new Refit
            // client.
            openAiServiceApi = RestService.For<IOpenAiServiceApi>(url);
            return openAiServiceApi != null;
        }

        public ElementProposalsResponse ElementProposals(IContext context, ElementProposalsRequest request)
        {
            if (!TryCreateClient(context, out var client))
            {
                return null;
            }

            // .Result blocks until the call finishes; a network failure surfaces as an
            // AggregateException rather than as a failed status.
            var response = client.ElementProposals(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                // Every method uses the same event id 999 and message, so only the logged URI
                // shows which endpoint failed.
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 999, "Call to OpenAI service failed for request: {RequestUri}", response.RequestMessage.RequestUri);
                return null;
            }

            return response.Content;
        }

        public string GenerateDescriptionByTypeAndName(IContext context, GenerateDescriptionByTypeAndNameRequest request)
        {
            if (!TryCreateClient(context, out var client))
            {
                return null;
            }

            // A null result means either that no server is configured or that the call failed;
            // callers cannot tell which from the result alone.
            var response = client.GenerateDescriptionByTypeAndName(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 999, "Call to OpenAI service failed for request: {RequestUri}", response.RequestMessage.RequestUri);
                return null;
            }

            return response.Content;
        }

        public GenerateProcessFlowResponse GenerateProcessFlow(IContext context, GenerateProcessFlowRequest request)
        {
            if (!TryCreateClient(context, out var client))
            {
                return null;
            }

            var response = client.GenerateProcessFlow(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 999, "Call to OpenAI service failed for request: {RequestUri}", response.RequestMessage.RequestUri);
                return null;
            }

            return response.Content;
        }

        public RelationProposalsResponse RelationProposals(IContext context, RelationProposalsRequest request)
        {
            if (!TryCreateClient(context, out var client))
            {
                return null;
            }

            // The generated client deserializes the success body into the response type, and that
            // object is passed through unchanged.
            var response = client.RelationProposals(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 999, "Call to OpenAI service failed for request: {RequestUri}", response.RequestMessage.RequestUri);
                return null;
            }

            return response.Content;
        }

        public string SummarizeText(IContext context, SummarizeTextRequest request)
        {
            if (!TryCreateClient(context, out var client))
            {
                return null;
            }

            var response = client.SummarizeText(request).Result;

            if (!response.IsSuccessStatusCode)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 999, "Call to OpenAI service failed for request: {RequestUri}", response.RequestMessage.RequestUri);
                return null;
            }

            return response.Content;
        }
    }
}
