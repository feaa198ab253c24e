/*
 * Wraps the subscription service REST API for one context. Each public method builds a fresh Refit
 * client aimed at the server registered for "service-subscriptions", or at a debug URL, and reads
 * the company id from the ProductInstanceDto cached under "service-subscriptions_" plus the
 * context key. Requests carry a bearer token taken by MessageHandler from the current web user.
 * Failures are logged and reported as false or null. The cache entry has to be present beforehand:
 * without it, AddSubscription and ExportSubscriptionGroups return false, GetSubscriptionGroups
 * returns null, and the other two methods send an empty company id.
 */
using Refit;
using Serilog;
using Evvitor.Api.Clients.SubscriptionService;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OperationsService.Models;
using Evvitor.Base.Framework.Services.SubscriptionService;
using Evvitor.Base.Framework.Services.SubscriptionService.Models;
using Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities.Security;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Evvitor.Web.Services
{
	public class SubscriptionService : ISubscriptionService
	{
		/// <summary>
		/// Used both to look up the server URL and as the cache-key prefix; for a context key
		/// "abc", the key is "service-subscriptions_abc".
		/// </summary>
		private const string SUBSCRIPTION_SERVICE_PRODUCT_ID = "service-subscriptions";
        /// <summary>
        /// When non-blank, replaces the registered server URL as the base address of every client
        /// this instance creates.
        /// </summary>
        private readonly string _debugUrl;

		public SubscriptionService(string debugUrl = null)
		{
			_debugUrl = debugUrl;
		}

		public async Task<bool> AddSubscription(IContext context, AddSubscriptionsRequestBody requestBody)
        {
            var ssApi = CreateSubscriptionServiceApi(context);
            var cacheKey = $"{SUBSCRIPTION_SERVICE_PRODUCT_ID}_{context.Key}";

            if (!context.Cache.TryGetValue(cacheKey, out var objInstance) || objInstance is not ProductInstanceDto instance)
                return false;

            // The company id comes from the cached instance, while the instance id is the context
            // key itself.
            var response = await ssApi.AddSubscription(instance.CompanyId, context.Key, requestBody);

            if (!response.IsSuccessStatusCode)
            {
                // Failures are logged through the static Serilog logger, whereas client-creation
                // failures go to the context's EventLog.
                Log.Error(response.Error!, "Error adding subscription to the groups.");
                return false;
            }

            return true;
        }

        public async Task<bool> ExportSubscriptionGroups(IContext context, IEnumerable<ExportSubscriptionGroupDto> subscriptionGroups)
        {
            var ssApi = CreateSubscriptionServiceApi(context);
            var cacheKey = $"{SUBSCRIPTION_SERVICE_PRODUCT_ID}_{context.Key}";

            // As in AddSubscription: without a cached ProductInstanceDto there is no company id,
            // so nothing is sent and false is returned.
            if (!context.Cache.TryGetValue(cacheKey, out var objInstance) || objInstance is not ProductInstanceDto instance)
                return false;

            // The caller's sequence is enumerated once here into an immutable list.
            var requestBody = new ExportSubscriptionGroupsRequestBody { SubscriptionGroups = subscriptionGroups.ToImmutableList() };
            var response = await ssApi.ExportSubscriptionGroups(instance.CompanyId, context.Key, requestBody);

            if (!response.IsSuccessStatusCode)
            {
                Log.Error(response.Error!, "Error exporting subscription groups.");
                return false;
            }

            return true;
        }

        public async Task<SubscriptionGroupDto> GetSubscriptionGroup(IContext context, string subscriptionGroupId)
        {
            var ssApi = CreateSubscriptionServiceApi(context);
            // Stays empty when nothing is cached, and that empty value is sent; a cached object of
            // another type makes the cast below throw InvalidCastException.
            string? companyId = string.Empty;

            var cacheKey = $"{SUBSCRIPTION_SERVICE_PRODUCT_ID}_{context.Key}";
            if (context.Cache.TryGetValue(cacheKey, out var objInstance))
            {
                companyId = ((ProductInstanceDto)objInstance).CompanyId;
            }

            var response = await ssApi.GetSubscriptionGroup(companyId!, context.Key, subscriptionGroupId);

            if (!response.IsSuccessStatusCode || response.Content is null)
            {
                Log.Error(response.Error!, "Error retrieving the subscription group.");
                // A null result is how callers learn that the request failed or returned no body.
                return null!;
            }

            return response.Content;
        }

        public async Task<ValueCollection<SubscriptionGroupDto>> GetSubscriptionGroups(IContext context, GetSubscriptionGroupsRequestBody requestBody)
        {
            // A null filter is sent as is. Otherwise, empty Types default to Normal and Temporary,
            // and empty Ownerships default to None. The with expressions build new records, so the
            // caller's object keeps its values.
            if (requestBody.SubscriptionGroupFilter is not null)
            {
                // Update the request body with any default filters required when none are set.
                if (requestBody.SubscriptionGroupFilter.Types.IsEmpty)
                {
                    requestBody = requestBody with
                    {
                        SubscriptionGroupFilter = requestBody.SubscriptionGroupFilter with
                        {
                            Types = ImmutableList.Create(SubscriptionGroupType.Normal, SubscriptionGroupType.Temporary)
                        }
                    };
                }
                // This reads the filter produced by the step above, so both defaults can apply to
                // one request.
                if (requestBody.SubscriptionGroupFilter.Ownerships.IsEmpty)
                {
                    requestBody = requestBody with { SubscriptionGroupFilter = requestBody.SubscriptionGroupFilter with { Ownerships = ImmutableList.Create(SubscriptionGroupOwnership.None) } };
                }
            }

            var ssApi = CreateSubscriptionServiceApi(context);
            string? companyId = string.Empty;

            var cacheKey = $"{SUBSCRIPTION_SERVICE_PRODUCT_ID}_{context.Key}";
            if (context.Cache.TryGetValue(cacheKey, out var objInstance))
            {
                companyId = ((ProductInstanceDto)objInstance).CompanyId;
            }

            // Only this method checks the company id and client before calling; the other methods
            // send an empty company id when none is cached.
            if (string.IsNullOrWhiteSpace(companyId) || ssApi is null)
            {
                Log.Error("Could not retrieve product instance data from operations.");
                return null!;
            }

            var apiResponse = await ssApi.GetSubscriptionGroups(companyId!, context.Key, requestBody);

            if (!apiResponse.IsSuccessStatusCode || apiResponse.Content is null)
            {
                Log.Error("Error retrieving subscription groups.");
                return null!;
            }

            return apiResponse.Content;
        }

        public async Task<SubscriptionWithSubscriptionGroupDto> GetSubscriptionGroupsForSubscription(IContext context, string cultureName, string elementId)
        {
            var ssApi = CreateSubscriptionServiceApi(context);
            string? companyId = string.Empty;

            var cacheKey = $"{SUBSCRIPTION_SERVICE_PRODUCT_ID}_{context.Key}";
            if (context.Cache.TryGetValue(cacheKey, out var objInstance))
            {
                companyId = ((ProductInstanceDto)objInstance).CompanyId;
            }

            // The culture name is passed alongside the element id.
            var response = await ssApi.GetSubscriptionGroupsByElementId(companyId!, context.Key, cultureName, elementId);

            if (!response.IsSuccessStatusCode || response.Content is null)
            {
                Log.Error(response.Error!, "Error retrieving subscription groups for the given element.");
                return null!;
            }

            return response.Content;
        }

        /// <summary>
        /// Creates a new HttpClient and MessageHandler on each call. If the server lookup or URI
        /// construction throws, the error and exception are logged to the context's EventLog and
        /// null is returned.
        /// </summary>
        private ISubscriptionServiceApi? CreateSubscriptionServiceApi(IContext context)
        {
            try
            {
                var ownerDomain = context.GetServer(SUBSCRIPTION_SERVICE_PRODUCT_ID).Url;

                var httpClient = new HttpClient(new MessageHandler())
                {
                    BaseAddress = new Uri(string.IsNullOrWhiteSpace(_debugUrl) ? ownerDomain : _debugUrl!)
                };

                return RestService.For<ISubscriptionServiceApi>(httpClient);
            }
            catch (Exception ex)
            {
                context.EventLog?.LogError(0, $"Subscription Service could not be acquired from Operations service for {context.Id} with key {context.Key}");
                context.EventLog?.LogException(ex);
                return null;
            }
        }

        public class MessageHandler : DelegatingHandler
        {
            public MessageHandler() : base(new HttpClientHandler()) { }

            /// <summary>
            /// Reads HttpContext.Current at send time, so it depends on the web request's context
            /// being available on the sending thread.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Reads HttpContext.Current at send time, so the request must run with the web
                // request's context; a non-Evvitor principal sends an empty bearer token.
                string accessToken = HttpContext.Current.User is IEvvitorPrincipal user
                    ? user.AccessToken!
                    : string.Empty;

                // Replaces any Authorization header already on the request; a blank token still
                // yields a "Bearer" header.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
