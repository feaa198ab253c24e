/*
 * Gets a unique identifier for a format string and request id, either from an HTTP service that
 * returns JSON or, when the service URI equals the test marker, by formatting it locally. The
 * async and blocking paths build the same GET URL from the service URI, token, escaped format and
 * request id, then read the body into a UniqueIdResult.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Threading.Tasks;
namespace Evvitor.Service.UniqueIdClient
{
    public class UniqueIdClient
    {

        readonly string _serviceUri;
        readonly string _token;
        readonly bool _isTest;

        private const string TEST_URL = "test://test";

        public UniqueIdClient(string serviceUri, string token)
        {
            _serviceUri = serviceUri;
            _token = token;
            _isTest = TEST_URL.Equals(serviceUri, StringComparison.OrdinalIgnoreCase);
        }


        public async Task<UniqueIdResult> GetIdAsync(string format, Guid requestId)
        {
            if (_isTest)
                return Test(format, requestId);

            // The format is escaped because it can hold braces; "A{0}" becomes "A%7B0%7D".
            var req = WebRequest.CreateHttp($"{_serviceUri}/id/{_token}/{Uri.EscapeDataString(format)}/{requestId}");
            req.Method = "GET";
            req.Accept = "application/json";

            // A non-success HTTP status surfaces as a WebException here.
            using (var response = await req.GetResponseAsync())
            using (var stream = response.GetResponseStream())
            {
                return (UniqueIdResult)(new DataContractJsonSerializer(typeof(UniqueIdResult))).ReadObject(stream);
            }
        }

        public UniqueIdResult GetId(string format, Guid requestId)
        {
            if (_isTest)
                return Test(format, requestId);

            var req = WebRequest.CreateHttp($"{_serviceUri}/id/{_token}/{Uri.EscapeDataString(format)}/{requestId}");
            req.Method = "GET";
            req.Accept = "application/json";

            using (var response = req.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                return (UniqueIdResult)(new DataContractJsonSerializer(typeof(UniqueIdResult))).ReadObject(stream);
            }
        }

        public UniqueIdResult Test(string format, Guid requestId)
        {
            // Placeholder {0} gets 1, so "INV-{0}" yields "INV-1"; a {1} placeholder throws
            // FormatException.
            return new UniqueIdResult
            {
                Format = format,
                RequestId = requestId,
                UniqueId = string.Format(format, 1)
            };
        }
    }
}
