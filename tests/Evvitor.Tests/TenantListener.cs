using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Services;

namespace Evvitor.Tests
{
    // A tenant of the program's web applications served on a listener of its own at 127.0.0.1 (a free port), as the web
    // host serves a request: on the program's route table, with the services ServicesConfig registers at start; a request
    // is first seen by the authorize services (as MvcApplication.Application_PostAcquireRequestState has them answer for
    // _api requests, ServiceAuthorizeAttribute for pages), then an _api request goes through Web API's pipeline (built as
    // ApiTestHost builds it), a page through its MVC controller (with the program's binders, RegisterBinders).
    // The listener speaks plain HTTP (no certificate is trusted on these machines), while the connect actions demand a
    // secure connection: a request counts as one that came through a TLS front end, its URLs keeping the scheme http.
    internal sealed class TenantListener : IDisposable
    {
        // (No request asks for a file of the web root, which the routes would leave to the host.)
        private static readonly RouteCollection Routes = new Func<RouteCollection>(() =>
        {
            var routes = MvcTestHost.Routes();
            routes.RouteExistingFiles = true;
            return routes;
        })();

        private readonly HttpListener _listener = new HttpListener();
        private readonly HttpServer _server;

        public TenantListener(string storageCollection, string tenant)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Url = $"{root}{storageCollection}/{tenant}/";
            _server = ApiTestHost.CreateServer(Routes);
            _listener.Prefixes.Add(root);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var listened = _listener.GetContext();
                        Task.Run(() => Serve(listened));
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                    {
                        return;
                    }
                }
            });
        }

        // MVC's model binders as the program registers them at start (BindersConfig); returns what puts MVC's former
        // ones back.
        public static Action RegisterBinders()
        {
            var binders = ModelBinders.Binders.ToList();
            var defaultBinder = ModelBinders.Binders.DefaultBinder;
            ModelBinders.Binders.Clear();
            BindersConfig.RegisterBinders();
            return () =>
            {
                ModelBinders.Binders.Clear();
                binders.ForEach(b => ModelBinders.Binders.Add(b));
                ModelBinders.Binders.DefaultBinder = defaultBinder;
            };
        }

        // The tenant's address (its web application's URL).
        public string Url { get; }

        public void Dispose() => _listener.Close();

        // A request of the user at the tenant's address on the current thread (HttpContext.Current), as a page of the
        // tenant that the user works in has it (where the release cycle's transitions run their actions).
        public void SignIn(IContext context, IUser user)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", Url, ""), new HttpResponse(TextWriter.Null)) { User = new EvvitorPrincipal(context, user) };
            var segments = new Uri(Url).Segments;
            HttpContext.Current.Request.RequestContext.RouteData.Values["storagecollection"] = segments[1].TrimEnd('/');
            HttpContext.Current.Request.RequestContext.RouteData.Values["tenant"] = segments[2].TrimEnd('/');
        }

        private void Serve(HttpListenerContext listened)
        {
            using (ThreadManager.CreateCurrentThreadContext())
            {
                ServiceLocator.Current.RegisterInstance<IUserService>(new WebUserService());
                ServiceLocator.Current.RegisterInstance<IContextService>(WebApplication.ContextService);
                ServiceLocator.Current.RegisterType<IAuthorizeService, TokenAuthorizeService>();
                ServiceLocator.Current.RegisterType<IAuthorizeService, ConnectionAuthorizeService>();
                ServiceLocator.Current.RegisterType<IAuthorizeService, EvvitorAuthorizeService>();
                var worker = new WorkerRequest(listened);
                var http = HttpContext.Current = new HttpContext(worker);
                try
                {
                    var wrapper = new HttpContextWrapper(http);
                    // The route's values on the request, as the routing module leaves them.
                    var route = Routes.GetRouteData(wrapper) ?? new RouteData();
                    foreach (var value in route.Values)
                    {
                        http.Request.RequestContext.RouteData.Values[value.Key] = value.Value;
                    }
                    // The authorize services sign the request's user in, as the application has them for _api
                    // requests and its authorize filter for pages; one that refuses the request answers it.
                    foreach (var service in ServiceLocator.Current.GetAllServices<IAuthorizeService>())
                    {
                        if (service.AuthorizeCore(wrapper, out _) != null)
                        {
                            break;
                        }
                    }
                    if (worker.Answered)
                    {
                        return;
                    }
                    if (route.RouteHandler is MvcRouteHandler)
                    {
                        var namespaces = (string[])route.DataTokens["Namespaces"];
                        var type = typeof(RouteConfig).Assembly.GetTypes().Single(t => typeof(IController).IsAssignableFrom(t) && !t.IsAbstract
                            && string.Equals(t.Name, route.Values["controller"] + "Controller", StringComparison.OrdinalIgnoreCase) && namespaces.Contains(t.Namespace));
                        ((IController)Activator.CreateInstance(type)).Execute(new RequestContext(wrapper, route));
                        http.Response.Flush();
                        return;
                    }

                    Answer(listened, wrapper, worker.Body);
                }
                catch (Exception e)
                {
                    listened.Response.StatusCode = 500;
                    listened.Response.StatusDescription = e.GetType().Name;
                }
                finally
                {
                    HttpContext.Current = null;
                    listened.Response.Close();
                }
            }
        }

        // The request handed to Web API's pipeline (with the web host's context, as HttpControllerHandler hands it on).
        private void Answer(HttpListenerContext listened, HttpContextBase http, byte[] body)
        {
            var request = new HttpRequestMessage(new HttpMethod(listened.Request.HttpMethod), listened.Request.Url) { Content = new ByteArrayContent(body) };
            foreach (var name in listened.Request.Headers.AllKeys)
            {
                if (!request.Headers.TryAddWithoutValidation(name, listened.Request.Headers[name]))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, listened.Request.Headers[name]);
                }
            }
            request.Properties["MS_HttpContext"] = http;
            using (var response = new HttpMessageInvoker(_server, false).SendAsync(request, default).Result)
            {
                listened.Response.StatusCode = (int)response.StatusCode;
                listened.Response.StatusDescription = response.ReasonPhrase;
                foreach (var header in response.Headers.Concat(response.Content?.Headers ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>()))
                {
                    WorkerRequest.AddHeader(listened.Response, header.Key, string.Join(",", header.Value));
                }
                var content = response.Content?.ReadAsByteArrayAsync().Result ?? new byte[0];
                listened.Response.OutputStream.Write(content, 0, content.Length);
            }
        }

        // The listener's request as ASP.NET's host hands it to the application (its body read ahead), the application's
        // answer (status, headers, body) written to the listener's response. HTTP/1.0, so that ASP.NET writes the body as
        // it is and the listener frames it.
        private sealed class WorkerRequest : SimpleWorkerRequest
        {
            private readonly HttpListenerContext _listened;

            public WorkerRequest(HttpListenerContext listened)
                : base("/", AppDomain.CurrentDomain.BaseDirectory, listened.Request.Url.AbsolutePath.TrimStart('/'), listened.Request.Url.Query.TrimStart('?'), TextWriter.Null)
            {
                _listened = listened;
                using (var body = new MemoryStream())
                {
                    listened.Request.InputStream.CopyTo(body);
                    Body = body.ToArray();
                }
            }

            public byte[] Body { get; }

            // Whether the application has answered (an authorize service that refuses the request ends it so).
            public bool Answered { get; private set; }

            public override string GetHttpVerbName() => _listened.Request.HttpMethod;
            public override string GetHttpVersion() => "HTTP/1.0";
            public override int GetLocalPort() => _listened.Request.Url.Port;
            public override string GetServerName() => _listened.Request.Url.Host;
            public override bool IsSecure() => true;
            public override string GetProtocol() => "http";
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderContentLength ? Body.Length.ToString() : index == HeaderTransferEncoding ? null : _listened.Request.Headers[GetKnownRequestHeaderName(index)];
            public override string[][] GetUnknownRequestHeaders() =>
                _listened.Request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0).Select(k => new[] { k, _listened.Request.Headers[k] }).ToArray();
            public override byte[] GetPreloadedEntityBody() => Body;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override string MapPath(string path) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/'));

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Answered = true;
                _listened.Response.StatusCode = statusCode;
                _listened.Response.StatusDescription = statusDescription;
            }

            public override void SendKnownResponseHeader(int index, string value) => AddHeader(_listened.Response, GetKnownResponseHeaderName(index), value);
            public override void SendUnknownResponseHeader(string name, string value) => AddHeader(_listened.Response, name, value);
            public override void SendResponseFromMemory(byte[] data, int length) => _listened.Response.OutputStream.Write(data, 0, length);

            // The listener frames the body and keeps the connection itself.
            internal static void AddHeader(HttpListenerResponse response, string name, string value)
            {
                if (!new[] { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" }.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    response.Headers[name] = value;
                }
            }
        }
    }
}
