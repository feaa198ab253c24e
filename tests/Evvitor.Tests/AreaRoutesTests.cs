using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web;
using Evvitor.Web.Binders;
using Evvitor.Web.Controllers;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Models;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers.Rest;
using Xunit;
using static Evvitor.Tests.MvcTestHost;
using AreaHomeController = Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers.HomeController;

namespace Evvitor.Tests
{
    // The BasePlugin area's controllers that only its generic routes reach, and the permalink resolver, each found as
    // the program finds it: the URL resolved through the route table the program builds at start (the _api routes,
    // the BasePlugin area's routes as its plugin installs them, then the pages' routes), the controller named by the
    // route looked up in the route's namespaces, then run with the program's binders over a storage of the test's own.
    public class AreaRoutesTests : IDisposable
    {
        // Functions drawn in process diagrams, and permalinks ...
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_LINKS"" DataType=""LinksValue"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LINK_HASH"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LINK_PROPERTIES"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <DiagramTypes>
    <DiagramType Key=""MT_EEPC"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
      </AttributeTypes>
    </DiagramType>
  </DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
        <AttributeType Key=""AT_DESC"" />
      </AttributeTypes>
      <DiagramMapping DiagramKey=""MT_EEPC""><Shape Key=""ST_FUNC"" IsStructureBuilding=""true"" /></DiagramMapping>
    </ItemType>
    <ItemType Key=""LNK_PERMANENT"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_ID"" />
        <AttributeType Key=""ATX_LINK_HASH"" />
        <AttributeType Key=""ATX_LINK_PROPERTIES"" />
      </AttributeTypes>
    </ItemType>
  </ItemTypes>
  <ShapeTypes>
    <ShapeType Key=""ST_FUNC"" />
  </ShapeTypes>
  <UserTypes>
    <UserType Key=""UTX_WebUser"" />
  </UserTypes>
</MXML>";

        // ... in one facet of functions and processes with a grid, and the users in theirs (the views are MvcTestHost's) ...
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
        <ElementType Name=""Process"">
          <Mappings>
            <Mapping EntityTypeString=""MT_EEPC"" Type=""Diagram"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
    <FacetType Name=""Users"" DefaultView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" />
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""User"">
          <Mappings>
            <Mapping EntityTypeString=""UTX_WebUser"" Type=""User"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // ... listed by their API names.
        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_DESC.ApiName"">description</String>
  <String Key=""AttributeType.AT_LINKS.ApiName"">links</String>
  <String Key=""AttributeType.AT_ID.ApiName"">id</String>
  <String Key=""AttributeType.ATX_LINK_HASH.ApiName"">linkhash</String>
  <String Key=""AttributeType.ATX_LINK_PROPERTIES.ApiName"">linkproperties</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""ItemType.LNK_PERMANENT.ApiName"">permalink</String>
  <String Key=""DiagramType.MT_EEPC.ApiName"">process</String>
  <String Key=""ShapeType.ST_FUNC.ApiName"">functionshape</String>
  <String Key=""FacetType.Functions.ApiName"">functions</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""ElementType.Process.ApiName"">process</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
  <String Key=""FacetType.Users.ApiName"">users</String>
  <String Key=""ElementType.User.ApiName"">user</String>
  <String Key=""UserType.UTX_WebUser.ApiName"">webuser</String>
</Strings>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "area-routes-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IStorage _storage;
        private readonly IDisposable _thread;
        private readonly FixedStorageContext _context;
        private readonly string _viewer;
        private readonly RouteCollection _routes;
        private Action _restoreSysAdmin = () => { };
        private List<RouteBase> _added = new List<RouteBase>();

        public AreaRoutesTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            Directory.CreateDirectory(_folder);
            _storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "functions.symx"), noBackup: true);
            Configure(_storage, METHOD, RULE_SET, STRINGS);
            AddFunctions(_storage);

            // The process "sales" draws both functions.
            var diagram = _storage.CreateTransientDiagram();
            diagram.Type = "MT_EEPC";
            diagram.OriginKey = "sales";
            diagram.SetAttributeValue("AT_NAME", CultureInfo.GetCultureInfo(1031), "Sales");
            foreach (var function in new[] { "order", "ship" })
            {
                var shape = _storage.CreateTransientShape();
                shape.Type = "ST_FUNC";
                shape.Item = _storage.LoadByOriginKey<IItem>(function);
                shape.OriginKey = function + "-shape";
                shape.Diagram = diagram;
            }
            _storage.StoreWithDependencies(diagram);

            _viewer = User(_storage, "viewer", "ATX_ROLE_VIEWER");
            var viewer = _storage.LoadByOriginKey<IUser>(_viewer);
            viewer.Type = "UTX_WebUser";
            _storage.StoreWithDependencies(viewer);

            _thread = ThreadManager.CreateCurrentThreadContext();
            _context = MvcTestHost.Context(_storage);
            SignIn(_context, _viewer);
            _routes = Routes();
        }

        public void Dispose()
        {
            HttpContext.Current = null;
            _restoreSysAdmin();
            _added.ForEach(r => RouteTable.Routes.Remove(r));
            _thread.Dispose();
            _context.Dispose();
            _storage.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // Element content (Content3, which the area's generic route reaches by its name): a process's content is its
        // functions, and written back shape by shape it names the same functions at the indexes given. Content3 has no
        // answer of its own for an element the storage does not hold: the request fails (the host answers 500).
        [Fact]
        public void Content3_ReadsAProcesssFunctions_WritesThemBack_UnknownElementIsRefused()
        {
            var routed = Route("~/tests/tenant/viewer/1033/BasePlugin/Content3/Get/functions", typeof(Content3Controller));
            var get = Routed(new Content3Controller(), routed, new NameValueCollection { ["selectedOriginKey"] = "sales" });

            var read = Json(get.Get(Bind<RestParameters>(get, new RestParametersBinder(), "parameters")));

            Assert.Equal(2, (int)read["count"]);
            Assert.Equal(new[] { "order", "ship" }, read["children"].Select(c => (string)c["id"]).OrderBy(k => k));

            var post = Routed(new Content3Controller(), Route("~/tests/tenant/viewer/1033/BasePlugin/Content3/Post/functions", typeof(Content3Controller)), new NameValueCollection { ["selectedOriginKey"] = "sales" });
            var body = Encoding.UTF8.GetBytes(@"{""values"":[{""shapeInfo"":{""id"":""order-shape"",""index"":0}},{""shapeInfo"":{""id"":""ship-shape"",""index"":1,""predecessors"":[0]}}]}");
            post.Request.InputStream.Write(body, 0, body.Length);

            var written = Json(post.Post(Bind<RestParameters>(post, new RestParametersBinder(), "parameters")));

            Assert.Equal(new[] { "order:0", "ship:1" }, written["content"].Select(c => (string)c["originKey"] + ":" + (int)c["index"]));

            var unknown = Routed(new Content3Controller(), routed, new NameValueCollection { ["selectedOriginKey"] = "no-such-process" });
            Assert.Throws<NullReferenceException>(() => unknown.Get(Bind<RestParameters>(unknown, new RestParametersBinder(), "parameters")));

            // The REST API's content route hands a request of API version 3 to Content3.
            var rest = Routed(new RestController(), Route("~/tests/tenant/_api/rest/facets/functions/views/grid/elements/sales/content", typeof(RestController)), new NameValueCollection { ["apiVersion"] = "3.0" });
            var content = Json(rest.Content(Bind<RestParameters>(rest, new RestParametersBinder(), "parameters")));
            Assert.Equal(2, (int)content["count"]);
        }

        // The REST API's element routes: ".../elements/info" lists the view's element infos (ElementInfo), while
        // ".../elements/{key}" stays the single element (Elements) and ".../elements/{key}/info" its info.
        [Fact]
        public void RestElementRoutes_InfoListReachesElementInfo_SingleElementStaysElements()
        {
            const string ELEMENTS = "~/tests/tenant/_api/rest/facets/functions/views/grid/elements/";

            var infos = Route(ELEMENTS + "info", typeof(RestController));
            Assert.Equal("ElementInfo", infos.Values["action"]);
            Assert.False(infos.Values.ContainsKey("selectedOriginKey"));

            var element = Route(ELEMENTS + "order", typeof(RestController));
            Assert.Equal("Elements", element.Values["action"]);
            Assert.Equal("order", element.Values["selectedOriginKey"]);

            var elementInfo = Route(ELEMENTS + "order/info", typeof(RestController));
            Assert.Equal("ElementInfo", elementInfo.Values["action"]);
            Assert.Equal("order", elementInfo.Values["selectedOriginKey"]);
        }

        // Permalinks (/{storagecollection}/{tenant}/go/{id}, sent on by the public permalink action to PermaLinkGo,
        // which reads the web application's storage; here the system administration's, the one application that
        // this machine has without SQL Server): a permalink of a function redirects to the function in its facet
        // view; an unknown one redirects to the public error page with its message key.
        [Fact]
        public void PermaLinkGo_KnownLinkRedirectsToItsTarget_UnknownGoesToTheErrorPage()
        {
            var url = PermaLinkUtility.GetOrCreatePermaLink(_context, _storage.LoadByOriginKey<IItem>("order"), "viewer", "Index", "Functions", "Grid");
            var id = url.Substring(url.LastIndexOf('/') + 1);
            UseAsSystemAdministration();

            var known = (RedirectResult)Go(id);

            Assert.StartsWith("http://127.0.0.1/_sysadmin/_admin/viewer/", known.Url);
            Assert.Contains("/BasePlugin/Facet/Index/Functions.html#/goto/grid/order/", known.Url);

            var unknown = (RedirectResult)Go(GuidUtility.ToShortGuidString(Guid.NewGuid()));
            var error = Route("~" + unknown.Url.Split('?')[0], typeof(PublicController));
            Assert.Equal("Error", error.Values["action"]);
            Assert.Equal("UnknownPermaLinkId", HttpUtility.ParseQueryString(new Uri("http://127.0.0.1" + unknown.Url).Query)["id"]);
        }

        // The area's home page (a name the application's own home page also has) shows the state of the web
        // application's storage: valid, with its processes.
        [Fact]
        public void AreaHome_ShowsTheStoragesProcesses()
        {
            UseAsSystemAdministration();
            var routed = Route("~/_sysadmin/_admin/viewer/1033/BasePlugin/Home/Index", typeof(AreaHomeController));
            Current(routed);
            var controller = Routed(new AreaHomeController(), routed);

            var model = (StorageState)((ViewResult)controller.Index()).Model;

            Assert.True(model.IsValid);
            Assert.Equal(new[] { "Sales" }, model.DiagramInfos.Select(d => d.DisplayName));
        }

        // The permalink's request (/_sysadmin/_admin/go/{id}): the public action's answer sends it on to the address
        // PermaLinkGo resolves, which runs as the signed-in viewer with the web host's current request on its route.
        private ActionResult Go(string id)
        {
            var go = Route("~/_sysadmin/_admin/go/" + id, typeof(PublicController));
            var publicController = Routed(new PublicController(), go);
            var sent = new RoutingContext("~/_sysadmin/_admin/go/" + id);
            publicController.GoToPermaLink(id).ExecuteResult(new ControllerContext(sent, go, publicController));

            var routed = Route("~" + sent.Response.RedirectLocation, typeof(PermaLinkGoController));
            Current(routed);
            return Routed(new PermaLinkGoController(), routed).Index((string)routed.Values["id"]);
        }

        // The storage as the system administration application's (WebApplication.Current without a tenant's), whose
        // context is put back in Dispose as it was. The permalink's addresses are built over the program's route table
        // (RouteTable.Routes): it gets the pages' routes unless an earlier test left them there, and loses them again in Dispose.
        private void UseAsSystemAdministration()
        {
            _restoreSysAdmin = MvcTestHost.UseAsSystemAdministration(_storage, _folder);

            var before = RouteTable.Routes.ToList();
            if (RouteTable.Routes["PermaLink-GO"] == null)
            {
                RouteConfig.RegisterRoutesAfterPlugins(RouteTable.Routes);
            }
            _added = RouteTable.Routes.Except(before).ToList();
        }

        // A request of the viewer on the routed values (and the routed area, if any).
        private T Routed<T>(T controller, RouteData routed, NameValueCollection query = null)
            where T : Controller
        {
            MvcTestHost.Routed(controller, _context, _viewer, routed, query, _folder);
            controller.RouteData.DataTokens.Remove("area");
            foreach (var token in routed.DataTokens)
            {
                controller.RouteData.DataTokens[token.Key] = token.Value;
            }
            return controller;
        }

        // The web host's current request of the viewer on the routed values.
        private void Current(RouteData routed)
        {
            ApiTestHost.SignIn(_context, _storage.LoadByOriginKey<IUser>(_viewer));
            foreach (var pair in routed.Values)
            {
                HttpContext.Current.Request.RequestContext.RouteData.Values[pair.Key] = pair.Value;
            }
        }

        // The route the program's table gives the path, whose controller, looked up as MVC looks it up (the types
        // named {controller}Controller in the route's namespaces only; more than one is ambiguous), is the one expected.
        // (MVC's own lookup, DefaultControllerFactory, finds the types through the web host's build manager.)
        private RouteData Route(string path, Type controller)
        {
            var routed = _routes.GetRouteData(new RoutingContext(path));
            Assert.NotNull(routed);
            var namespaces = (string[])routed.DataTokens["Namespaces"];
            Assert.Equal(new[] { controller }, controller.Assembly.GetTypes().Where(t => typeof(IController).IsAssignableFrom(t) && !t.IsAbstract
                && string.Equals(t.Name, routed.Values["controller"] + "Controller", StringComparison.OrdinalIgnoreCase)
                && namespaces.Contains(t.Namespace, StringComparer.OrdinalIgnoreCase)));
            return routed;
        }
    }
}
