using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web;
using Evvitor.Web.Controllers;
using Evvitor.Web.Interfaces.Routing;
using Evvitor.Web.Interfaces.TileModels;
using Evvitor.Web.Models;
using Evvitor.Web.Models.Auth;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evvitor.Tests.MvcTestHost;

namespace Evvitor.Tests
{
    // The MVC pages (sign-in, public, home, tiles, resources, administration, help, development), each run as
    // MVC runs a routed request: the controller's action invoker selects the action, binds its parameters with the
    // program's binders and runs its filters (role, context checks); the result is taken as the invoker hands it on.
    // The pages that read the web application's storage see it as the program here starts: without a system
    // storage (no SQL Server), so WebApplication.Current is the system administration application, not opened.
    public class PagesTests : IDisposable
    {
        private const string NAVIGATION = @"<Navigation xmlns=""http://schemas.vendor.example/configuration/v3"">
  <Zone Key=""news"" Container=""2"" />
</Navigation>";

        // The program's routes in its order (the _api routes, then the pages'), as it registers them at start, once a
        // process (AdminApiTests may have registered the _api routes); GoToPermaLinkResult reads RouteTable.Routes.
        private static readonly Lazy<RouteCollection> Routes = new Lazy<RouteCollection>(() =>
        {
            if (!RouteTable.Routes.OfType<Route>().Any(r => r.DataTokens?.ContainsKey("ControllerType") == true))
            {
                RouteConfig.RegisterRoutesBeforePlugins(RouteTable.Routes);
            }
            RouteConfig.RegisterRoutesAfterPlugins(RouteTable.Routes);
            return RouteTable.Routes;
        });

        private readonly IStorage _storage;
        private readonly IDisposable _thread;
        private readonly FixedStorageContext _context;
        private readonly string _viewer;
        private readonly string _admin;

        public PagesTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            _storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            // A method, one facet ("Processes") with its tree view, and a zone of the tenant's home page.
            StorageConfiguration.Configure(_storage);
            _storage.SetObject(new Views());
            _storage.SetObject((Navigation)new DotNetFrameworkXmlSerializer().Deserialize(NAVIGATION, typeof(Navigation)));
            _viewer = User(_storage, "viewer", "ATX_ROLE_VIEWER");
            _admin = User(_storage, "admin", "ATX_ROLE_ADMINISTRATOR", "ATX_ROLE_VIEWER");

            _thread = ThreadManager.CreateCurrentThreadContext();
            _context = MvcTestHost.Context(_storage);
            // The program's binders, as it registers them at start: they take the context service registered then.
            ModelBinders.Binders.Clear();
            BindersConfig.RegisterBinders();
            SignIn(_context, _viewer);
        }

        public void Dispose()
        {
            _thread.Dispose();
            _context.Dispose();
            _storage.Dispose();
        }

        // Sign-in: without a storage no sign-in is configured, so Index goes to the choice page, which lists none; a
        // provider id that names no configured provider is not found (no standard fallback is allowed).
        [Fact]
        public void Auth_IndexLeadsToTheChoices_UnknownProviderIsNotFound()
        {
            var index = (RedirectToRouteResult)Invoke(new AuthController(), "Auth", "Index", new { });
            Assert.Equal("Select", index.RouteValues["action"]);

            var select = (ViewResult)Invoke(new AuthController(), "Auth", "Select", new { });
            Assert.Empty((SelectModel)select.Model);

            Assert.IsType<HttpNotFoundResult>(Invoke(new AuthController(), "Auth", "Custom", new { id = "no-such-provider" }));
        }

        // The public pages: the error page shows its message key and the way back; a permalink address is routed to
        // the public permalink action, which sends it on, with its query, to the resolver (PermaLinkGo, which reads the
        // web application's storage to find the link); a HEAD request (link checkers) is answered without it.
        [Fact]
        public void Public_ErrorShowsItsKey_PermaLinkGoesToTheResolver_HeadIsAnswered()
        {
            var error = (ViewResult)Invoke(new PublicController(), "Public", "Error", new { id = "UnknownPermaLinkId" }, query: new NameValueCollection { ["returnUrl"] = "/tests/tenant/" });
            var model = (ErrorModel)error.Model;
            Assert.Equal("UnknownPermaLinkId", model.ResourceKey);
            Assert.Equal("/tests/tenant/", model.ReturnUrl);

            // The permalink route ({storagecollection}/{tenant}/go/{id}) leads to the public permalink action.
            var routed = Routes.Value.GetRouteData(new FakeHttpContext(null, new NameValueCollection(), "GET", "~/tests/tenant/go/no-such-link"));
            var controller = new PublicController();
            var link = Invoke(controller, "Public", (string)routed.Values["action"], routed.Values, query: new NameValueCollection { ["x"] = "1" });
            link.ExecuteResult(controller.ControllerContext);
            Assert.Equal($"/tests/tenant/{WebApplication.ExportSubFolderName}/{CultureInfo.CurrentUICulture.LCID}/PermaLinkGo/Index/no-such-link?x=1", controller.Response.RedirectLocation);

            Assert.Equal("OK", ((ContentResult)Invoke(new PublicController(), "Public", "GoToPermaLink", new { id = "no-such-link" }, method: "HEAD")).Content);
        }

        // The home page: without an overview page to go to it is the plain view.
        [Fact]
        public void Home_WithoutOverviewPage_IndexIsTheView()
        {
            Assert.IsType<ViewResult>(Invoke(new HomeController(), "Home", "Index", new { }));

            var zones = JObject.Parse(((ContentResult)new HomeController().Zones("viewer", _context)).Content);
            Assert.Equal("news", (string)zones.SelectToken("$..Key"));
        }

        // A tile is a child action whose model the dashboard puts into the route value "model"; without one there is
        // no tile.
        [Fact]
        public void Tiles_LinkTileShowsTheRoutesModel_WithoutModelNotFound()
        {
            var tile = new LinkTileModel(new TileItem("Logs", "LogsDesc", "~/Errors/support.html"));

            var view = (PartialViewResult)Invoke(new TilesController(), "Tiles", "LinkTile", new { model = tile, groupId = "admin" });
            Assert.Same(tile, view.Model);
            Assert.Equal("admin", (string)view.ViewBag.GroupId);

            Assert.IsType<HttpNotFoundResult>(Invoke(new TilesController(), "Tiles", "LinkTile", new { }));
        }

        // The style sheets' fonts are served from the program's resources (their bytes are not shipped) and the client
        // script bundle from the web plugins' client resources; a file the program does not have is not
        // found.
        [Fact]
        public void Resources_CssFontAndClientAreServed_UnknownFileNotFound()
        {
            var font = (FileContentResult)Invoke(new ResourcesController(), "Resources", "CssFile", new { id = "ui-grid.woff" });
            Assert.Equal("application/font-woff", font.ContentType);
            var client = (FileContentResult)Invoke(new ResourcesController(), "Resources", "Client", new { compilationId = "1" });
            Assert.Equal("text/javascript", client.ContentType);
            Assert.NotEmpty(client.FileContents);

            Assert.IsType<HttpNotFoundResult>(Invoke(new ResourcesController(), "Resources", "CssFile", new { id = "no-such-file.css" }));
        }

        // Administration: a user without the administrator role is sent to the unauthorized page; for an
        // administrator of a tenant the content is the tenant's data address.
        [Fact]
        public void Admin_WithoutAdministratorRefused_ContentOfATenantIsItsDataUrl()
        {
            var refused = (RedirectToRouteResult)Invoke(new AdminController(), "Admin", "Content", new { data = "viewer" });
            Assert.Equal("UnAuthorized", refused.RouteValues["action"]);

            var content = (JsonResult)Invoke(new AdminController(), "Admin", "Content", new { data = "viewer", lcid = "1033" }, _admin);
            var json = JObject.FromObject(content.Data);
            Assert.EndsWith("/tests/tenant/viewer/1033", (string)json["dataUrl"]);
        }

        // Administration asked for by the program's client (an API request): a user without the administrator role gets
        // the refusal as JSON, with the status 401.
        [Fact]
        public void Admin_ApiRequestWithoutAdministrator_IsRefusedWith401()
        {
            var controller = Controller(new AdminController(), "Admin", "Content", new { data = "viewer" });
            controller.Request.Headers["evvitor-api-request"] = bool.TrueString;

            var refused = (ContentResult)MvcTestHost.Invoke(controller, "Content");

            Assert.Equal((int)OperationResultType.UnAuthorized, (int)JObject.Parse(refused.Content)["opResult"]["Type"]);
            Assert.Equal(401, controller.Response.StatusCode);
        }

        // The editor pages' role filter takes a principal kept in the session only while it is valid: the signed-in
        // editor is admitted and put on the request; once the user is renamed, the kept principal no longer admits it.
        [Fact]
        public void EditorRole_SessionPrincipal_AdmitsOnlyWhileValid()
        {
            var editor = _storage.LoadByOriginKey<IUser>(User(_storage, "editor", "ATX_ROLE_VIEWER", "ATX_ROLE_EDITOR"));
            var principal = new EvvitorPrincipal(_context, editor);
            var http = new FakeHttpContext(null, new NameValueCollection(), "GET");
            http.Session[typeof(EvvitorPrincipal).FullName] = principal;

            Assert.True(new EditorRole().Authorize(http));
            Assert.Same(principal, http.User);

            editor.Name = "former editor";
            _storage.StoreWithDependencies(editor);
            http = new FakeHttpContext(null, new NameValueCollection(), "GET");
            http.Session[typeof(EvvitorPrincipal).FullName] = principal;

            Assert.False(new EditorRole().Authorize(http));
            Assert.Null(http.User);
        }

        // A language cookie that names no culture (a stale or edited one) fails no page: the request takes the current
        // culture, whose name replaces the cookie's.
        [Fact]
        public void Page_UnknownLanguageCookie_TakesTheCurrentCulture()
        {
            var http = new FakeHttpContext(null, new NameValueCollection(), "GET");
            http.Request.Cookies.Add(new HttpCookie("PZ.Sy.Std.LCID", "xx-no-such-culture"));

            var culture = new RequestContext(http, Routes.Value.GetRouteData(http)).SetLcid();

            Assert.Equal(CultureInfo.CurrentUICulture, culture);
            Assert.Equal(culture.Name, http.Response.Cookies["PZ.Sy.Std.LCID"].Value);
        }

        // Help: the help of the selected facet view, from the web application's storage context (here without a
        // storage, so without a help index).
        [Fact]
        public void Help_HelpIndexOfAFacetView()
        {
            var help = (PartialViewResult)Invoke(new HelpController(), "Help", "HelpIndex", new { data = "viewer", lcid = "1033", id = "Processes", render = "Processes" });
            Assert.Empty((System.Collections.IEnumerable)help.Model);
        }

        // Development: its index page; the JSON export of a diagram the storage does not hold is not found.
        [Fact]
        public void Development_IndexIsTheView_UnknownDiagramNotFound()
        {
            Assert.IsType<ViewResult>(Invoke(new DevelopmentController(), "Development", "Index", new { }));
            Assert.IsType<HttpNotFoundResult>(Invoke(new DevelopmentController(), "Development", "DiagramExport", new { id = "no-such-diagram", render = "json" }));
        }

        // Runs the routed request through the controller's action invoker and returns the result it hands on.
        private ActionResult Invoke<T>(T controller, string name, string action, object values, string user = null, NameValueCollection query = null, string method = "GET")
            where T : Controller
        {
            return MvcTestHost.Invoke(Controller(controller, name, action, values, user, query, method), action);
        }

        // A request of the signed-in user (the viewer unless given) on the route {storagecollection}/{tenant}/... with
        // the route values given (copied from MvcJobTests).
        private T Controller<T>(T controller, string name, string action, object values, string user = null, NameValueCollection query = null, string method = "GET")
            where T : Controller
        {
            var routeData = new RouteData();
            routeData.Values["storagecollection"] = "tests";
            routeData.Values["tenant"] = "tenant";
            routeData.Values["controller"] = name;
            routeData.Values["action"] = action;
            foreach (var pair in values as RouteValueDictionary ?? new RouteValueDictionary(values))
            {
                routeData.Values[pair.Key] = pair.Value;
            }
            var http = new FakeHttpContext(new EvvitorPrincipal(_context, _context.Storage.LoadByOriginKey<IUser>(user ?? _viewer)), query ?? new NameValueCollection(), method);
            controller.ControllerContext = new ControllerContext(http, routeData, controller);
            controller.Url = new UrlHelper(controller.ControllerContext.RequestContext);
            return controller;
        }

        // The role filter of the editor pages, as FilterConfig registers it.
        private sealed class EditorRole : Evvitor.Web.Filters.RouteRoleAuthorizeAttribute
        {
            public EditorRole() : base("editor")
            {
            }

            public bool Authorize(HttpContextBase httpContext) => AuthorizeCore(httpContext);
        }

        private sealed class FakeHttpContext : HttpContextBase
        {
            private readonly FakeRequest _request;
            private readonly FakeResponse _response = new FakeResponse();
            private readonly FakeSession _session = new FakeSession();

            public FakeHttpContext(IPrincipal user, NameValueCollection query, string method, string path = "~/tests/tenant/")
            {
                User = user;
                _request = new FakeRequest(query, method, path);
            }

            public override IPrincipal User { get; set; }
            public override HttpRequestBase Request => _request;
            public override HttpResponseBase Response => _response;
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
            public override HttpSessionStateBase Session => _session;
            public override object GetService(Type serviceType) => null;
        }

        private sealed class FakeRequest : HttpRequestBase
        {
            public FakeRequest(NameValueCollection query, string method, string path)
            {
                QueryString = query;
                HttpMethod = method;
                AppRelativeCurrentExecutionFilePath = path;
            }

            public override string AppRelativeCurrentExecutionFilePath { get; }
            public override string PathInfo => "";

            public override NameValueCollection QueryString { get; }
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override NameValueCollection Form { get; } = new NameValueCollection();
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public override HttpFileCollectionBase Files { get; } = new NoFiles();
            public override Stream InputStream { get; } = new MemoryStream();
            public override string HttpMethod { get; }
            public override string ApplicationPath => "/";
            public override string RawUrl => "/tests/tenant/" + Url.Query;
            public override Uri Url => new Uri("http://127.0.0.1/tests/tenant/" + (QueryString.Count == 0 ? "" : "?" + string.Join("&", QueryString.AllKeys.Select(k => k + "=" + QueryString[k]))));
            public override string this[string key] => QueryString[key] ?? Form[key];
            public override string ContentType { get; set; } = "";
            public override UnvalidatedRequestValuesBase Unvalidated => new Values(this);
        }

        private sealed class FakeResponse : HttpResponseBase
        {
            public override CancellationToken ClientDisconnectedToken => CancellationToken.None;
            public override int StatusCode { get; set; } = 200;
            public override bool TrySkipIisCustomErrors { get; set; }
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public override void SetCookie(HttpCookie cookie) => Cookies.Set(cookie);
            public override string RedirectLocation { get; set; }
            public override string ApplyAppPathModifier(string virtualPath) => virtualPath;
            public override void Redirect(string url, bool endResponse) => RedirectLocation = url;
        }

        private sealed class FakeSession : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            public override object this[string name]
            {
                get => _values.TryGetValue(name, out var value) ? value : null;
                set => _values[name] = value;
            }

            public override void Remove(string name) => _values.Remove(name);
        }
    }
}
