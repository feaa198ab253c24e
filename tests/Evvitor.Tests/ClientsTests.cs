/*
 * Each test points one client at a `LocalHost` on a free loopback port and blocks on the call's
 * result. It then checks the method, path, query and `Authorization` header the listener recorded,
 * and the fields the client parsed from the canned JSON. The handler records the request before it
 * writes the response, so the recorded values are set by the time the blocked call returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Evvitor.Api.Clients.Deepl;
using Evvitor.Api.Clients.OperationsService;
using Evvitor.Service.UniqueIdClient;
using Refit;
using Xunit;

namespace Evvitor.Tests
{
    /// <summary>
    /// The service clients against a small HTTP listener of the test's own on 127.0.0.1, which
    /// stands in for the remote host, records the request and answers with a fixed JSON body.
    /// </summary>
    public class ClientsTests
    {
        /// <summary>
        /// Answers one request only, since `GetContext` is called once. A second request from a
        /// client would get no reply.
        /// </summary>
        private sealed class LocalHost : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
    
            public LocalHost(string json)
            {
                // Binding port 0 makes the OS pick a free port. The probe is stopped so that
                // `HttpListener` can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                Url = "http://127.0.0.1:" + port;
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                // `GetContext` blocks until the first request arrives, so it runs on a pool thread
                // and the constructor returns at once.
                Task.Run(() =>
                {
                    var context = _listener.GetContext();
                    // These properties are written on the listener's thread and read by the test
                    // only after the client's call has completed.
                    Method = context.Request.HttpMethod;
                    RawUrl = context.Request.RawUrl;
                    Query = context.Request.QueryString;
                    Authorization = context.Request.Headers["Authorization"];
                    var body = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json";
                    // The length is set before the body is written, so the response goes out with
                    // a fixed length instead of chunked.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
            }

            public string Url { get; }

            public string Method { get; private set; }

            public string RawUrl { get; private set; }

            public System.Collections.Specialized.NameValueCollection Query { get; private set; }

            public string Authorization { get; private set; }

            public void Dispose()
            {
                // Closing the listener frees the port for the next test.
                _listener.Close();
            }
        }

        [Fact]
        public void DeeplTranslate_PostsKeyAndTextInQuery_AndReadsTranslation()
        {
            using (var host = new LocalHost("{\"translations\":[{\"detected_source_language\":\"DE\",\"text\":\"Good morning\"}]}"))
            {
                var client = DeeplTranslationApiService.Create(host.Url);

                // `.Result` waits for the full response, so `host` has already recorded the
                // request when the asserts run.
                var translation = client.TranslateAsync("key-1", "Guten Morgen", "de", "en").Result;

                Assert.Equal("POST", host.Method);
                Assert.StartsWith("/v2/translate?", host.RawUrl);
                Assert.Equal("key-1", host.Query["auth_key"]);
                Assert.Equal("Guten Morgen", host.Query["text"]);
                Assert.Equal("de", host.Query["source_lang"]);
                Assert.Equal("en", host.Query["target_lang"]);
                Assert.Equal("Good morning", translation.Translations[0].Text);
                Assert.Equal("DE", translation.Translations[0].DetectedLanguage);
            }
        }

        // Every service address of a context (subscriptions, AI, live data, ...) is looked up this way.
        [Fact]
        public void OperationsGetServers_PostsProductAndToken_AndReadsServers()
        {
            using (var host = new LocalHost("[{\"id\":\"srv-1\",\"companyId\":\"c-7\",\"url\":\"http://127.0.0.1:9/subs\"}]"))
            {
                var api = RestService.For<IOperationsServiceApi>(host.Url);

                var response = api.GetServers("inst-1", "service-subscriptions", "Bearer t-1").Result;

                Assert.Equal("POST", host.Method);
                // `serverProduct` ends up in the query string, while the instance id is part of
                // the path.
                Assert.Equal("/instances/inst-1/servers?serverProduct=service-subscriptions", host.RawUrl);
                Assert.Equal("Bearer t-1", host.Authorization);
                var server = response.Content.Single();
                Assert.Equal("srv-1", server.Id);
                Assert.Equal("c-7", server.CompanyId);
                Assert.Equal("http://127.0.0.1:9/subs", server.Url);
            }
        }

        [Fact]
        public void UniqueIdClient_GetsIdFromService()
        {
            var requestId = Guid.NewGuid();
            // The response echoes the fresh `requestId`, so the test can check that the client
            // reads it back as a `Guid`.
            using (var host = new LocalHost("{\"format\":\"P-{0}\",\"requestId\":\"" + requestId + "\",\"uniqueId\":\"P-42\"}"))
            {
                var result = new UniqueIdClient(host.Url, "token-1").GetId("P-{0}", requestId);

                Assert.Equal("GET", host.Method);
                // The format is escaped as a path segment. For "P-{0}", "{" becomes %7B and "}"
                // becomes %7D, which gives P-%7B0%7D.
                Assert.Equal("/id/token-1/P-%7B0%7D/" + requestId, host.RawUrl);
                Assert.Equal("P-42", result.UniqueId);
                Assert.Equal(requestId, result.RequestId);
            }
        }
    }
}
