using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security.Connections;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Web.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The BasePlugin actions that read WebApplication.Current's storage: the application of the request's storage
    // collection and tenant (route values {storagecollection}/{tenant}), which the program builds from the system
    // administration storage (the collection's entry, created), the storage selection service (which hands out the
    // collection's and the tenant's storages) and the tenant's entry in the collection storage. Here the three are memory
    // storages of the test's own, each compiled from a template whose content it already holds (same hash), as the
    // storages the program created from their templates; the selection service is the test's, handing them out.
    public class WebApplicationTests : IDisposable
    {
        // The attributes the storage entries are read by, and the types of the entries and of connected systems.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_VALID_UNTIL"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
      </AttributeTypes>
    </ItemType>
    <ItemType Key=""OTX_STORAGE_COLLECTION"" Kind=""OBJ"" />
    <ItemType Key=""OTX_STORAGE"" Kind=""OBJ"" />
    <ItemType Key=""OTX_CONFIGURATION_TEMPLATE"" Kind=""OBJ"" />
    <ItemType Key=""CTX_USE_TEMPLATE"" Kind=""CXN"" />
    <ItemType Key=""OTX_MASTER_STORAGE"" Kind=""OBJ"" />
    <ItemType Key=""OTX_SLAVE_STORAGE"" Kind=""OBJ"" />
  </ItemTypes>
</MXML>";

        // The facet of functions (MvcTestHost's) and the system administration's facet of storage collections.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Functions"" DefaultView=""Grid"" OrphansView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" />
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Function"">
          <Mappings>
            <Mapping EntityTypeString=""OT_FUNC"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
    <FacetType Name=""StorageCollections"" DefaultView=""Grid"" OrphansView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" />
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""StorageCollection"">
          <Mappings>
            <Mapping EntityTypeString=""OTX_STORAGE_COLLECTION"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // The API names that the method and the rules are listed by.
        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_DESC.ApiName"">description</String>
  <String Key=""AttributeType.AT_ID.ApiName"">id</String>
  <String Key=""AttributeType.AT_VALID_UNTIL.ApiName"">validuntil</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""ItemType.OTX_STORAGE_COLLECTION.ApiName"">storagecollection</String>
  <String Key=""ItemType.OTX_STORAGE.ApiName"">storage</String>
  <String Key=""ItemType.OTX_CONFIGURATION_TEMPLATE.ApiName"">template</String>
  <String Key=""ItemType.CTX_USE_TEMPLATE.ApiName"">usetemplate</String>
  <String Key=""ItemType.OTX_MASTER_STORAGE.ApiName"">masterstorage</String>
  <String Key=""ItemType.OTX_SLAVE_STORAGE.ApiName"">slavestorage</String>
  <String Key=""FacetType.Functions.ApiName"">functions</String>
  <String Key=""FacetType.StorageCollections.ApiName"">storagecollections</String>
  <String Key=""ElementType.StorageCollection.ApiName"">storagecollection</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
</Strings>";

        private const string HASH = "tests-template-1";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "webapplication-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IDisposable _thread;
        private readonly IStorage _system;
        private readonly IStorage _collection;
        private readonly IStorage _tenant;
        private readonly string _viewer;
        private readonly StorageContext _context;
        private readonly Action _restoreSystem;

        public WebApplicationTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            Directory.CreateDirectory(_folder);

            // The template package the storages were made from: only its hash, which the storages keep, so compiling a
            // storage finds its template unchanged.
            var template = TestHost.WriteTemplateHash(Path.Combine(_folder, "tests.template"), HASH);

            // The system administration storage holds the created storage collection "tests" ...
            _system = Storage(template);
            var collection = Item(_system, "OTX_STORAGE_COLLECTION", "tests");
            collection.SetAttributeValue("ATX_STORAGE_CREATED", CultureInfo.InvariantCulture, true);
            _system.StoreWithDependencies(collection);
            // ... the collection storage its tenant "tenant", made from the template ...
            _collection = Storage(template);
            var tenant = Item(_collection, "OTX_STORAGE", "tenant");
            var templateItem = Item(_collection, "OTX_CONFIGURATION_TEMPLATE", "tests");
            templateItem.SetAttributeValue("application/x-attribute.system-template-filename", CultureInfo.InvariantCulture, template);
            var use = _collection.CreateTransientItem(ItemKind.CXN);
            use.Type = "CTX_USE_TEMPLATE";
            use.EnsureOriginKey();
            use.AddSourceItem(tenant);
            use.AddTargetItem(templateItem);
            _collection.StoreWithDependencies(new List<IStorable> { use, tenant, templateItem });
            // ... and the tenant's storage its functions and users.
            _tenant = Storage(template);
            MvcTestHost.AddFunctions(_tenant);
            _viewer = MvcTestHost.User(_tenant, "viewer", "ATX_ROLE_VIEWER");

            // As the program at start: its services (here the test's storage selection), the context service of the
            // web application, the user of the request; the system administration storage opened.
            _restoreSystem = TestHost.KeepSysAdminContext();
            _thread = ThreadManager.CreateCurrentThreadContext();
            ServiceLocator.Current.RegisterInstance<IStorageSelectionService>(new MemoryStorageSelection { SysAdmin = _system, Collections = { ["tests"] = _collection }, Tenants = { ["tenant"] = _tenant } });
            ServiceLocator.Current.RegisterInstance<IContextService>(WebApplication.ContextService);
            ServiceLocator.Current.RegisterInstance<IUserService>(new WebUserService());
            Assert.True(WebApplication.SysAdminApplication.StorageContext.Open());
            // The tenant's application, as a first request on its route finds it.
            Route("viewer", "Home", "Index");
            _context = WebApplication.Current.StorageContext;
        }

        public void Dispose()
        {
            HttpContext.Current = null;
            // The tenant's and the collection's applications are unloaded with their contexts; the system administration
            // application is put back as the program found it (no system storage): closing a context leaves what it
            // compiled (strings, help, rules), so its context gets back the state it had.
            _context.Dispose();
            var collection = WebApplication.GetWebApplication("tests", "_admin").StorageContext;
            StorageMetaData.TryRemove(collection.StorageConnectionString, "tenant", out _);
            collection.Dispose();
            StorageCollectionMetaData.TryRemove("tests", out _);
            _restoreSystem();
            _thread.Dispose();
            _tenant.Dispose();
            _collection.Dispose();
            _system.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // The handshake of two systems, this one asked (RequestConnection, POST over HTTPS on the tenant's route, the
        // request as JSON): the request is kept on a new element of the type asked for, with the asker's address and a
        // token of this side; over plain HTTP the request is refused.
        [Fact]
        public void RequestConnection_KeepsTheRequestOnANewElement_PlainHttpIsRefused()
        {
            var request = new ConnectionRequest
            {
                RequestKey = "request-1",
                SourceKey = "slave",
                SourceToken = "source-token",
                SourceType = "OTX_SLAVE_STORAGE",
                SourceUrl = "https://other.example/c/t/",
                TargetType = "OTX_MASTER_STORAGE"
            };

            var answer = (JsonResult)Invoke(new ConnectController(), "Connect", "RequestConnection", "editor", "POST", JsonConvert.SerializeObject(request));

            Assert.Equal("request-1", ((ConnectionRequestResponse)answer.Data).RequestKey);
            var master = Assert.Single(_tenant.FindEntities<IItem>(), i => i.Type == "OTX_MASTER_STORAGE");
            Assert.Equal("https://other.example/c/t/", master.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture));
            Assert.Equal("source-token", master.GetAttributeValue<ConnectionRequest>(StorageAttributes.CONNECTION_REQUEST_REQUEST).SourceToken);
            Assert.False(string.IsNullOrEmpty(master.GetAttributeValue<string>(StorageAttributes.CONNECTION_TARGET_TOKEN)));

            Assert.Throws<InvalidOperationException>(() => Invoke(new ConnectController(), "Connect", "RequestConnection", "editor", "POST", JsonConvert.SerializeObject(request), secure: false));
        }

        // The answer to a request sent from here (RespondConnection): the requesting element, proven by the token it
        // sent, keeps the answer and is accepted; an answer with another token is not taken (the answer is null).
        [Fact]
        public void RespondConnection_KeepsTheAnswerOfTheRequestingElement_WrongTokenIsNotTaken()
        {
            var slave = _tenant.CreateTransientItem(ItemKind.OBJ);
            slave.Type = "OTX_SLAVE_STORAGE";
            slave.OriginKey = "slave";
            _tenant.StoreWithDependencies(slave);
            // As ToConnectionRequesting keeps the token it sent.
            StorageUtility.SetAttributeValue(_context.Storage.LoadByOriginKey<IItem>("slave"), StorageAttributes.CONNECTION_SOURCE_TOKEN, "source-token");
            var respond = new ConnectionRespond { IsAccepted = true, SourceKey = "slave", SourceToken = "source-token", TargetKey = "master", TargetToken = "target-token" };

            var answer = (JsonResult)Invoke(new ConnectController(), "Connect", "RespondConnection", "editor", "POST", JsonConvert.SerializeObject(respond));

            Assert.Equal("slave", ((ConnectionRespondResponse)answer.Data).SourceKey);
            slave = _context.Storage.LoadByOriginKey<IItem>("slave");
            Assert.True(slave.GetAttributeValue<bool>(StorageAttributes.CONNECTION_REQUEST_ACCEPTED));
            Assert.Equal("target-token", slave.GetAttributeValue<ConnectionRespond>(StorageAttributes.CONNECTION_REQUEST_RESPONSE).TargetToken);

            respond.SourceToken = "another-token";
            Assert.Null(((JsonResult)Invoke(new ConnectController(), "Connect", "RespondConnection", "editor", "POST", JsonConvert.SerializeObject(respond))).Data);
        }

        // The signed-in user's information (UserInfo, with the gravatar of the user's name, here answered by a server of
        // the test's own that the web proxy leads to): the name, the full name and the picture; a user the storage does
        // not hold is an error.
        [Fact]
        public void UserInfo_IsTheUsersNamesAndGravatar_UnknownUserIsAnError()
        {
            var user = _tenant.LoadByOriginKey<IUser>(_viewer);
            user.SetAttributeValue("ATX_FIRST_NAME", CultureInfo.InvariantCulture, "Vera");
            user.SetAttributeValue("ATX_LAST_NAME", CultureInfo.InvariantCulture, "Viewer");
            _tenant.StoreWithDependencies(user);

            using (var gravatar = new Gravatar(new byte[] { 1, 2, 3 }))
            {
                var info = JObject.Parse(((ContentResult)Invoke(new StorageSecurityController(), "StorageSecurity", "UserInfo", "viewer", query: new NameValueCollection { ["id"] = _viewer })).Content);

                Assert.Equal((int)OperationResultType.Success, (int)info["opResult"]["Type"]);
                Assert.Equal("http://www.gravatar.com/avatar/" + CommonUtility.GetMD5Hash("viewer"), gravatar.Requested);
                Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), (string)info["data"]["name"]);
                Assert.Equal(new[] { "viewer", "Vera Viewer" }, info["data"]["data"].Select(v => (string)v));

                var unknown = JObject.Parse(((ContentResult)Invoke(new StorageSecurityController(), "StorageSecurity", "UserInfo", "viewer", query: new NameValueCollection { ["id"] = "no-such-user" })).Content);
                Assert.Equal((int)OperationResultType.Error, (int)unknown["opResult"]["Type"]);
            }
        }

        // The static export's selection (ExpandSelection, the selected keys posted one a line, the cultures as "lcids"):
        // selection.xml is answered and the application exports in the cultures asked for; with no selection provider
        // configured to expand the keys, all the storage's functions (and nothing else) are selected. The raw files
        // are served from under ~/viewer only.
        [Fact]
        public void ExpandSelection_SelectsThePostedFunctions_RawFilesOnlyFromTheExportFolder()
        {
            var result = (FileStreamResult)Invoke(new ExportController(), "Export", "ExpandSelection", "viewer", "POST", "order\nno-such-function\n", new NameValueCollection { ["lcids"] = "1031+1033" });

            Assert.Equal("selection.xml", result.FileDownloadName);
            var application = _context.Application;
            Assert.True(application.IsInSelection("order"));
            Assert.True(application.IsInSelection("ship"));
            Assert.False(application.IsInSelection("no-such-function"));
            Assert.Equal(new[] { 1031, 1033 }, application.SelectedCultures.Select(c => c.LCID));

            Directory.CreateDirectory(Path.Combine(_folder, "viewer"));
            File.WriteAllText(Path.Combine(_folder, "viewer", "index.html"), "<html />");
            var file = (FilePathResult)Invoke(new ExportController(), "Export", "GetRawFileContent", "viewer", query: new NameValueCollection { ["path"] = "~/viewer/index.html" });
            Assert.Equal(Path.Combine(_folder, "viewer", "index.html"), file.FileName);
            var refused = Assert.Throws<System.Web.Http.HttpResponseException>(() => Invoke(new ExportController(), "Export", "GetRawFileContent", "viewer", query: new NameValueCollection { ["path"] = "~/web.config" }));
            Assert.Equal(HttpStatusCode.InternalServerError, refused.Response.StatusCode);
        }

        // Runs the request (on the route {storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/{controller}/{action}) through
        // the controller's action invoker, the route values being the request's as WebApplication.Current reads them.
        private ActionResult Invoke<T>(T controller, string name, string action, string data, string method = "GET", string json = null, NameValueCollection query = null, bool secure = true, string user = null)
            where T : Controller
        {
            var routeData = Route(data, name, action, secure);
            var context = WebApplication.Current.StorageContext;
            HttpContext.Current.User = new EvvitorPrincipal(context, context.Storage.LoadByOriginKey<IUser>(user ?? _viewer));
            var http = new MvcTestHost.FakeHttpContext(HttpContext.Current.User, new FakeRequest(HttpContext.Current.Request.Url, method, json, query ?? new NameValueCollection()), _folder);
            var invoker = new ResultInvoker();
            controller.ControllerContext = new ControllerContext(new RequestContext(http, routeData), controller);
            controller.Url = new UrlHelper(controller.ControllerContext.RequestContext);
            controller.ActionInvoker = invoker;
            controller.ValidateRequest = false;
            Assert.True(invoker.InvokeAction(controller.ControllerContext, action), action + " not found");
            return invoker.Result;
        }

        // The request of the route as the routing hands it on (HttpContext.Current, its route values).
        private static RouteData Route(string data, string name, string action, bool secure = true)
        {
            var url = $"{(secure ? "https" : "http")}://127.0.0.1/tests/tenant/{data}/1033/BasePlugin/{name}/{action}";
            HttpContext.Current = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(new StringWriter()));
            var routeData = HttpContext.Current.Request.RequestContext.RouteData;
            routeData.Values["storagecollection"] = "tests";
            routeData.Values["tenant"] = "tenant";
            routeData.Values["data"] = data;
            routeData.Values["lcid"] = "1033";
            routeData.Values["controller"] = name;
            routeData.Values["action"] = action;
            routeData.DataTokens["area"] = "BasePlugin";
            return routeData;
        }

        // A memory storage made from the template (its hash), with the method, the rules and their names.
        private static IStorage Storage(string template)
        {
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            MvcTestHost.Configure(storage, METHOD, RULE_SET, STRINGS);
            storage.SetObject(new EvvitorConfigurationTemplate { Id = "tests", Name = "Tests", Filename = template });
            storage.SetObject("SHA1Hash", HASH);
            return storage;
        }

        private static IItem Item(IStorage storage, string type, string id)
        {
            var item = storage.CreateTransientItem(ItemKind.OBJ);
            item.Type = type;
            item.EnsureOriginKey();
            item.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, id);
            storage.StoreWithDependencies(item);
            return item;
        }

        // The gravatar server: the web proxy of the process leads to it for the time of the test, and it answers every
        // request with the picture given (the request's address kept).
        private sealed class Gravatar : IDisposable
        {
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly IWebProxy _proxy = WebRequest.DefaultWebProxy;
            private readonly Task _serving;

            public Gravatar(byte[] picture)
            {
                _listener.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port);
                _serving = Task.Run(() =>
                {
                    using (var client = _listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        Requested = reader.ReadLine().Split(' ')[1];
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: image/png\r\nContent-Length: {picture.Length}\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(picture, 0, picture.Length);
                    }
                });
            }

            public string Requested { get; private set; }

            public void Dispose()
            {
                WebRequest.DefaultWebProxy = _proxy;
                _listener.Stop();
            }
        }

        private sealed class ResultInvoker : ControllerActionInvoker
        {
            public ActionResult Result { get; private set; }

            protected override ResultExecutedContext InvokeActionResultWithFilters(ControllerContext controllerContext, IList<IResultFilter> filters, ActionResult actionResult)
            {
                Result = actionResult;
                return new ResultExecutedContext(controllerContext, actionResult, false, null);
            }
        }

        // A request of the given method over the URL, its body the JSON or the text given.
        private sealed class FakeRequest : HttpRequestBase
        {
            private readonly byte[] _body;

            public FakeRequest(Uri url, string method, string body, NameValueCollection query)
            {
                Url = url;
                HttpMethod = method;
                QueryString = query;
                _body = Encoding.UTF8.GetBytes(body ?? "");
                ContentType = body != null && body.StartsWith("{") ? "application/json" : "text/plain";
                InputStream = new MemoryStream(_body);
            }

            public override Uri Url { get; }
            public override string HttpMethod { get; }
            public override bool IsSecureConnection => Url.Scheme == Uri.UriSchemeHttps;
            public override string ContentType { get; set; }
            public override Stream InputStream { get; }
            public override int TotalBytes => _body.Length;
            public override NameValueCollection QueryString { get; }
            public override NameValueCollection Form { get; } = new NameValueCollection();
            public override NameValueCollection Params => new NameValueCollection { QueryString, Form };
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override NameValueCollection ServerVariables { get; } = new NameValueCollection();
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public override HttpFileCollectionBase Files { get; } = new MvcTestHost.NoFiles();
            public override string this[string key] => QueryString[key] ?? Form[key];
            public override string ApplicationPath => "/";
            public override string AppRelativeCurrentExecutionFilePath => "~" + Url.AbsolutePath;
            public override string PathInfo => "";
            public override string RawUrl => Url.PathAndQuery;
            public override UnvalidatedRequestValuesBase Unvalidated => new MvcTestHost.Values(this);
        }
    }
}
