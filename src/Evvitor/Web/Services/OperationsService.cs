/*
 * Exposes the operations service through blocking calls on a Refit client made once per instance.
 * Each read builds a Bearer header with TryGetAuthorizationHeader and waits on the request's
 * Result. A non-success status is logged and becomes null. No token is kept between calls, so
 * every read makes two requests.
 */
using System;
using System.Collections.Generic;
using Refit;
using Serilog;
using Evvitor.Api.Clients.OperationsService;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OperationsService;
using Evvitor.Base.Framework.Services.OperationsService.Models;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Asks the operations service at the configured address (appSetting EvvitorOpsServiceUrl)
    /// about product instances. Each call first gets an interop token for this client
    /// (EvvitorOpsServiceClientId and -Secret); failures are logged and give null or false.
    /// </summary>
    public class OperationsService : IOperationsService
    {
        private readonly IOperationsServiceApi _operationsServiceApi;
        /// <summary>
        /// The client credentials go only into token requests; the read requests carry nothing but
        /// the Bearer token.
        /// </summary>
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _serviceUrl;

        public OperationsService(string serviceUrl, string clientId, string clientSecret)
        {
            _serviceUrl = serviceUrl;
            _clientId = clientId;
            _clientSecret = clientSecret;
            // This client's base address is the same _serviceUrl that TryGetAuthorizationHeader
            // uses as the token audience.
            _operationsServiceApi = RestService.For<IOperationsServiceApi>(serviceUrl);
        }

        public string GetCompanyId(IContext context, string productInstanceId)
        {
            if (!TryGetAuthorizationHeader(out var authorizationHeader))
                return null;

            // Only a non-success status is handled here. An exception from the request itself,
            // such as a network failure, is not caught and reaches the caller inside an
            // AggregateException from Result.
            var response = _operationsServiceApi.GetProductInstance(productInstanceId, authorizationHeader).Result;
            if (!response.IsSuccessStatusCode)
            {
                // On a non-success status Refit puts its ApiException in response.Error; it is
                // logged rather than thrown.
                Log.Error(response.Error!, "Product instance {Id} could not be read from the operations service.", productInstanceId);
                return null;
            }

            // A success with an empty body also gives null, so null does not tell the caller which
            // case occurred.
            return response.Content?.CompanyId;
        }

        public IEnumerable<ProductDto> GetProducts()
        {
            if (!TryGetAuthorizationHeader(out var authorizationHeader))
                return null;

            var response = _operationsServiceApi.GetProducts(authorizationHeader).Result;
            if (!response.IsSuccessStatusCode)
            {
                Log.Error(response.Error!, "Products could not be read from the operations service.");
                return null;
            }

            // As in GetCompanyId, a successful response with no body returns null, the same value
            // as a failure.
            return response.Content;
        }

        public IEnumerable<ProductInstanceDto> GetServers(string clientProductInstanceId, string serverProductId)
        {
            if (!TryGetAuthorizationHeader(out var authorizationHeader))
                return null;

            var response = _operationsServiceApi.GetServers(clientProductInstanceId, serverProductId, authorizationHeader).Result;
            if (!response.IsSuccessStatusCode)
            {
                Log.Error(response.Error!, "Servers of product {Product} for instance {Id} could not be read from the operations service.", serverProductId, clientProductInstanceId);
                return null;
            }

            return response.Content;
        }

        /// <summary>
        /// Gets an interop token of this client for the given audience, e.g. the address of the
        /// server the token is sent to.
        /// </summary>
        public bool TryGetInteropTokenWithAuthToken(out string token, string audience)
        {
            // The out value must be set on every path, so each false return leaves it null unless
            // a response arrived.
            token = null;
            try
            {
                // Unlike the reads, this call sits inside try/catch, so a network failure here
                // gives false instead of an exception.
                var response = _operationsServiceApi.CreateInteropTokenAsync(_clientId, _clientSecret, audience).Result;
                if (!response.IsSuccessStatusCode)
                {
                    Log.Error(response.Error!, "No interop token for {Audience} from the operations service.", audience);
                    return false;
                }

                token = response.Content;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "No interop token for {Audience} from the operations service.", audience);
                return false;
            }

            // A successful but blank body still counts as failure: content "" returns false, with
            // token left as "".
            return !string.IsNullOrWhiteSpace(token);
        }

        /// <summary>
        /// The operations service's own calls carry a token whose audience is its address.
        /// </summary>
        private bool TryGetAuthorizationHeader(out string authorizationHeader)
        {
            // For example, token abc gives the header "Bearer abc". A failed token leaves the
            // header null, and the read methods then return null before sending any request.
            authorizationHeader = TryGetInteropTokenWithAuthToken(out var token, _serviceUrl) ? $"Bearer {token}" : null;
            return authorizationHeader != null;
        }
    }
}
