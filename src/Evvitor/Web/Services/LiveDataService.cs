/*
 * Fetches the live data provider product instances for the context's tenant from a remote service
 * whose base URL comes from the context's server lookup. GetLiveDataProviders gets a Refit client
 * through GetServiceApi, which caches the URL in the context cache for thirty minutes and reuses
 * one client per URL. It then makes the call under two nested retry policies and reads the body as
 * a list. Every outgoing request passes through LiveDataMessageHandler, which adds a bearer token
 * from the operations service. Lookup failures and call failures are logged and yield an empty
 * list instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using Refit;
using Evvitor.Api.Clients.LiveDataService;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OperationsService;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Web.Services
{
    public class LiveDataService : ILiveDataService
    {
        private const string LIVE_DATA_PROVIDERS_PRODUCT_ID = "live-data-providers";
        private const string LIVE_DATA_SERVICE_PRODUCT_ID = "service-livedata";
        private const string LIVE_DATA_SERVICE_URL_CACHE_KEY = "LIVE_DATA_SERVICE_URL_CACHE_KEY";

        private readonly IOperationsService _operationsService;
        /// <summary>
        /// One Refit client per base URL, kept for the life of this service instance so that each
        /// URL gets a single HttpClient.
        /// </summary>
        private readonly ConcurrentDictionary<string, ILiveDataServiceApi> _apisByUrl = new ConcurrentDictionary<string, ILiveDataServiceApi>();

        public LiveDataService()
        {
            // Resolved once here; it may be null, and GetServiceApi checks for that before every
            // lookup.
            _operationsService = Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<IOperationsService>();
        }

        public int Sequence => 102;

        public string ServiceName => "Live Data Service";
        public IEnumerable<ProductInstanceDto> GetLiveDataProviders(IContext context)
        {
            return EvaluateInternal(context);
        }
        private IEnumerable<ProductInstanceDto> EvaluateInternal(IContext context)
        {
            if (context == null)
            {
                // This throws before the try block, so unlike every other failure it reaches the
                // caller.
                throw new ParameterException(nameof(context), nameof(EvaluateInternal));
            }

            var api = GetServiceApi(context);

            if (api == null)
            {
                // A missing operations service, a cached miss or a lookup error all end here with
                // an empty list.
                return Enumerable.Empty<ProductInstanceDto>();
            }

            try
            {
                var result = Enumerable.Empty<ProductInstanceDto>();

                // Outer policy: any exception from the call, including the AggregateException from
                // .Result, reruns the whole inner policy up to three more times, waiting 2, 4 and
                // 6 seconds; these waits block the calling thread.
                var retryPolicy = Policy
                    .Handle<Exception>()
                    .WaitAndRetry(3, retryAttempt =>
                    {
                        return TimeSpan.FromSeconds(retryAttempt * 2);
                    });

                // Inner policy: a non-success status is retried up to three times with the same
                // waits, so four failed responses cost 12 seconds of waiting, and the last one is
                // then returned as it is rather than thrown.
                var responsePolicy = Policy.HandleResult<ApiResponse<HttpContent>>(x => !x.IsSuccessStatusCode)
                    .WaitAndRetry(3, retryAttempt =>
                    {
                        return TimeSpan.FromSeconds(retryAttempt * 2);
                    });

                // A 401 built by LiveDataMessageHandler when no token is available counts as a
                // failed response too, so each retry asks for a token again.
                var response = retryPolicy.Wrap(responsePolicy).Execute(() =>
                    api.GetLiveDataProviders(context.GetContextTenant(), LIVE_DATA_PROVIDERS_PRODUCT_ID).Result);

                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsAsync<List<ProductInstanceDto>>().Result;
                }

                return result;
            }
            catch (Exception e)
            {
                // Reached when the outer policy gives up or reading the body fails; the error is
                // logged and swallowed.
                context.EventLog?.LogError(0, $"Live data service could not be contacted for {context.Id} with key {context.Key}");
                context.EventLog?.LogException(e);
                return Enumerable.Empty<ProductInstanceDto>();
            }   
        }

        private ILiveDataServiceApi GetLiveDataServiceApi(string baseUrl)
        {
            // Under concurrent first calls GetOrAdd may run this factory more than once; only one
            // client is stored, and the extra one is dropped.
            return _apisByUrl.GetOrAdd(baseUrl, url =>
            {
                var httpClient = new HttpClient(new LiveDataMessageHandler(_operationsService, url))
                {
                    BaseAddress = new Uri(url)
                };
                return RestService.For<ILiveDataServiceApi>(httpClient);
            });
        }

        private ILiveDataServiceApi GetServiceApi(IContext context)
        {
            try
            {
                if (_operationsService == null)
                {
                    context.EventLog?.LogWarning(0, $"Operations service settings not maintained for {context.Id}. Live data service could not be resolved.");
                    return null;
                }

                // A cached null marks a recent failed lookup and skips the server lookup until the
                // entry expires. An empty or non-string value falls through to a fresh lookup.
                if (context.Cache.TryGetValue(LIVE_DATA_SERVICE_URL_CACHE_KEY, out var cAttributeAllowedValues))
                {
                    if (cAttributeAllowedValues == null)
                    {
                        return null;
                    }

                    if (cAttributeAllowedValues is string cachedUrl && !string.IsNullOrEmpty(cachedUrl))
                    {
                        return GetLiveDataServiceApi(cachedUrl);
                    }
                }

                var server = context.GetServer(LIVE_DATA_SERVICE_PRODUCT_ID);

                if (server == null || server.Url == null)
                {
                    // The warning and the null marker are written only when the key is absent, so
                    // a failed lookup is logged once per thirty-minute marker, and the lookup is
                    // tried again after the marker expires.
                    if (!context.Cache.ContainsKey(LIVE_DATA_SERVICE_URL_CACHE_KEY))
                    {
                        context.EventLog?.LogWarning(0, $"Live data service could not be acquired from operations service for {context.Id} with key {context.Key}");
                        context.Cache.AddOrUpdate(LIVE_DATA_SERVICE_URL_CACHE_KEY, null, TimeSpan.FromMinutes(30));
                    }

                    return null;
                }

                // A found URL is cached for thirty minutes, so later calls skip the server lookup.
                context.Cache.AddOrUpdate(LIVE_DATA_SERVICE_URL_CACHE_KEY, server.Url, TimeSpan.FromMinutes(30));

                return GetLiveDataServiceApi(server.Url);
            }
            catch (Exception e)
            {
                // Any exception during resolution is logged and becomes a null api, which the
                // caller turns into an empty list.
                context.EventLog?.LogError(0, $"Live data service could not be acquired from operations service for {context.Id} with key {context.Key}");
                context.EventLog?.LogException(e);
            }

            return null;
        }

        /// <summary>
        /// Adds a bearer token to each request, obtained from the operations service for the
        /// audience given at construction, which is the client's base URL.
        /// </summary>
        public class LiveDataMessageHandler : DelegatingHandler
        {
            private readonly string _audience;
            private readonly IOperationsService _operationsService;

            public LiveDataMessageHandler(IOperationsService operationsService, string audience) : base(new HttpClientHandler())
            {
                _operationsService = operationsService;
                _audience = audience;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Returns an unauthorized response when no token can be obtained, instead of
                // sending the request without authorization.
                if (!_operationsService.TryGetInteropTokenWithAuthToken(out var jwtString, _audience))
                {
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = request });
                }
                
                // The token is fetched and added on every send, so retries and later calls each
                // get a fresh lookup instead of reusing a stored header.
                request.Headers.Add("Authorization", $"Bearer {jwtString}");

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
