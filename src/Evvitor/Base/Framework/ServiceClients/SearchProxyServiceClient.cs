/*
 * Runs a search against an external search service by posting the context's identity, the language
 * id, the search term and the scope as JSON. The JSON array that comes back is parsed into
 * FoundElement records. The service base URL and the context token are fixed at construction, and
 * TrySearch reports every failure as false rather than throwing.
 */
namespace Evvitor.Base.Framework.ServiceClients {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using FrameworkServices.Configuration.Rules;
    using Newtonsoft.Json;
    using Services.ContextService;
    using Storage.StorageCreation;
    using Serilog;

    public class SearchProxyServiceClient {
        #region State
        private readonly ContextToken _token;
        private readonly string _urlOfExternalSearchForViewers;
        #endregion
        #region Init
        public SearchProxyServiceClient(string urlOfExternalSearchForViewers, ContextToken token) {
            Log.Verbose("SearchProxyServiceClient.ctor called with URL {x}", urlOfExternalSearchForViewers);

            _urlOfExternalSearchForViewers = urlOfExternalSearchForViewers;
            if (_urlOfExternalSearchForViewers?.EndsWith("/") == false) {
                _urlOfExternalSearchForViewers += "/";
            }
            _token = token;
        }
        #endregion

        /// <summary>
        /// When deserialization yields null, as for a JSON null literal, the result is an empty
        /// sequence, so callers never receive null.
        /// </summary>
        public static IEnumerable<FoundElement> ParseJsonResult(string jsonResult) {
            Log.Verbose("SearchProxyServiceClient.ParseJsonResult called with {data}", jsonResult);
            return JsonConvert.DeserializeObject<IEnumerable<FoundElement>>(jsonResult) ?? Enumerable.Empty<FoundElement>();
        }

        public bool TrySearch(int lcid, string searchTerm, string scope, out IEnumerable<FoundElement> foundElements) {
            // The guard skips serializing the arguments when verbose logging is off.
            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose)) {
                Log.Verbose("SearchProxyServiceClient.TrySearch called with {data}", JsonConvert.SerializeObject(new { lcid, searchTerm, scope }));
            }
            // The out value is assigned before anything else, so it is an empty sequence on every
            // false return.
            foundElements = Enumerable.Empty<FoundElement>();
            try {
                // A missing URL or token is treated as an unconfigured search, not as an error.
                if (string.IsNullOrWhiteSpace(_urlOfExternalSearchForViewers) || _token == null) {
                    Log.Verbose("SearchProxyServiceClient.TrySearch returns false (no URL or token given)");
                    return false;
                }

                Uri bundleServiceUri = new Uri(new Uri(_urlOfExternalSearchForViewers), "search");

                StorageMetaData storageMetaData;
                storageMetaData = (_token.Context as IStorageContext)?.StorageMetaData;
                // A storage context supplies its metadata id and key. Any other context falls back
                // to its own id and sends no key.
                var dataToBeSent = new { ContextId = storageMetaData?.Id ?? _token.Context.Id, ContextKey = storageMetaData?.Key, lcid, searchTerm, scope };

                var request = WebRequest.CreateHttp(bundleServiceUri);
                request.Method = "POST";
                request.ContentType = "application/json";

                StreamWriter writer = new StreamWriter(request.GetRequestStream());
                writer.Write(JsonConvert.SerializeObject(dataToBeSent));
                writer.Flush();

                if (Log.IsEnabled(Serilog.Events.LogEventLevel.Verbose)) {
                    Log.Verbose("SearchProxyServiceClient.TrySearch initiates request with {data}", JsonConvert.SerializeObject(dataToBeSent));
                }

                // Error status codes make GetResponse throw, so they end up in the catch below and
                // return false.
                using (var response = request.GetResponse()) {
                    using (var dataStream = response.GetResponseStream()) {
                        var reader = new StreamReader(dataStream);
                        var responseFromServer = reader.ReadToEnd();

                        foundElements = ParseJsonResult(responseFromServer);
                        
                        Log.Verbose("SearchProxyServiceClient.TrySearch returns true with found elements returned by ParseJsonResult");
                        return true;
                    }
                }
            }
            catch (Exception ex) {
                Log.Verbose(ex, "SearchProxyServiceClient.TrySearch returns false (due to caught exception)");
                return false;
            }

        }

        public class FoundElement {
            public string AssociationSnippet { get; set; }
            public float HitScore { get; set; }
            public string MainKey { get; set; }

            /// <summary>
            /// Lets a bare string key be used where a FoundElement is expected, with no snippet and
            /// a zero score.
            /// </summary>
            public static implicit operator FoundElement(string key) => new FoundElement { MainKey = key };
        }
    }
}
