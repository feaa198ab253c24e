using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evvitor.Tests.MvcTestHost;

namespace Evvitor.Tests
{
    // The permissions of an element of a facet through the legacy REST API (route API_REST_PERMISSIONS_FACETS): the URL
    // resolved through the route table the program builds, the action run by MVC's action invoker with the program's
    // binders and filters ([CheckCurrentContext] hands it the web application's storage context), over a storage of the
    // test's own as the system administration application's (WebApplication.Current of _sysadmin/_admin).
    public class PermissionsRestTests : IDisposable
    {
        // Functions that can carry their own permissions and a permission set for other users ...
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_PERMISSION_INHERIT_FROM_PARENT"" DataType=""Boolean"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_PERMISSION_FOR_OTHER_USER"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
        <AttributeType Key=""ATX_PERMISSION_INHERIT_FROM_PARENT"" />
        <AttributeType Key=""ATX_PERMISSION_FOR_OTHER_USER"" />
      </AttributeTypes>
    </ItemType>
    <ItemType Key=""OTX_CONFIG_PERMISSION_SET"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
      </AttributeTypes>
    </ItemType>
  </ItemTypes>
</MXML>";

        // ... in the facet of functions; the permission sets in their own.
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
    <FacetType Name=""PermissionSets"" DefaultView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" />
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""PermissionSet"">
          <Mappings>
            <Mapping EntityTypeString=""OTX_CONFIG_PERMISSION_SET"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "permissions-rest-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IStorage _storage;
        private readonly IDisposable _thread;
        private readonly FixedStorageContext _context;
        private readonly string _admin;
        private readonly RouteCollection _routes;
        private readonly List<KeyValuePair<Type, IModelBinder>> _binders = ModelBinders.Binders.ToList();
        private readonly IModelBinder _defaultBinder = ModelBinders.Binders.DefaultBinder;
        private readonly Action _restoreSysAdmin;

        public PermissionsRestTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            Directory.CreateDirectory(_folder);
            _storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "functions.symx"), noBackup: true);
            Configure(_storage, METHOD, RULE_SET);
            AddFunctions(_storage);

            // Other users get the permission set "readers" on the function "order".
            var readers = _storage.CreateTransientItem(ItemKind.OBJ);
            readers.Type = PermissionHelper.PERMISSIONSET_ITEM_TYPE;
            readers.OriginKey = "readers";
            _storage.StoreWithDependencies(readers);
            var order = _storage.LoadByOriginKey<IItem>("order");
            RelatedEntitiesContext.SetOriginKeys(order, PermissionHelper.PERMISSION_FOR_OTHER_USER_TYPE, CultureInfo.InvariantCulture, "readers");
            _storage.StoreWithDependencies(order);

            _admin = User(_storage, "admin", "ATX_ROLE_ADMINISTRATOR", "ATX_ROLE_VIEWER");

            _thread = ThreadManager.CreateCurrentThreadContext();
            _context = MvcTestHost.Context(_storage);
            SignIn(_context, _admin);
            _restoreSysAdmin = UseAsSystemAdministration(_storage, _folder);

            // The program's binders and route table, as it registers them at start.
            ModelBinders.Binders.Clear();
            BindersConfig.RegisterBinders();
            _routes = Routes();
        }

        public void Dispose()
        {
            ModelBinders.Binders.Clear();
            _binders.ForEach(b => ModelBinders.Binders.Add(b));
            ModelBinders.Binders.DefaultBinder = _defaultBinder;
            _restoreSysAdmin();
            _thread.Dispose();
            _context.Dispose();
            _storage.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // An administrator asks for a function's permissions in its facet (by the facet's API name): the function can
        // carry its own, kept on itself, and other users get "readers"; a permission set asked for as an element of the
        // facet of functions is refused (400, an empty answer).
        [Fact]
        public void PermissionsFacets_AnswersAFunctionsPermissions_ElementOfAnotherFacetIsRefused()
        {
            var controller = Invoke("~/_sysadmin/_admin/_api/rest/permissions/functions/order", out var result);

            Assert.Equal(200, controller.Response.StatusCode);
            var json = JToken.FromObject(((JsonNetResult)result).Data);
            Assert.Equal("order", (string)json["EntityOriginKey"]);
            Assert.True((bool)json["CanHaveOwnPermissions"]);
            Assert.Equal("order", (string)json["MasterOriginKey"]);
            Assert.Equal("readers", (string)json["PermissionSetForOtherUsers"]);

            var refused = Invoke("~/_sysadmin/_admin/_api/rest/permissions/functions/readers", out var none);

            Assert.Equal(400, refused.Response.StatusCode);
            Assert.IsType<EmptyResult>(none);
        }

        // The administrator's GET request on the route the program's table gives the path, run by MVC's action invoker.
        private RestController Invoke(string path, out ActionResult result)
        {
            var routed = _routes.GetRouteData(new RoutingContext(path));
            Assert.Equal("API_REST_PERMISSIONS_FACETS", routed.DataTokens["RouteName"]);
            var controller = Routed(new RestController(), _context, _admin, routed);
            var http = new FakeHttpContext(controller.HttpContext.User, new Request(path), null);
            controller.ControllerContext = new ControllerContext(http, controller.RouteData, controller);
            result = MvcTestHost.Invoke(controller, (string)routed.Values["action"]);
            return controller;
        }

        // The GET request on a path that the invoker binds from.
        private sealed class Request : HttpRequestBase
        {
            public Request(string path)
            {
                AppRelativeCurrentExecutionFilePath = path;
            }

            public override string AppRelativeCurrentExecutionFilePath { get; }
            public override string PathInfo => "";
            public override string HttpMethod => "GET";
            public override string ContentType { get; set; } = "";
            public override NameValueCollection QueryString { get; } = new NameValueCollection();
            public override NameValueCollection Form { get; } = new NameValueCollection();
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public override HttpFileCollectionBase Files { get; } = new NoFiles();
            public override UnvalidatedRequestValuesBase Unvalidated => new Values(this);
            public override string this[string key] => null;
        }
    }
}
