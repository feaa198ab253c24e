using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web.Binders;
using Evvitor.Web.Controllers;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Models.Menu;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The MVC jobs, called as the program routes them: the route values the routes set, the program's binders, and the
    // tenant's context over a file storage of the test's own, handed to the binders and the signed-in principal by
    // the context service.
    public class MvcJobTests : IDisposable
    {
        // A method with functions that carry a name and a description (and the links every method has) ...
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_LINKS"" DataType=""LinksValue"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
        <AttributeType Key=""AT_DESC"" />
      </AttributeTypes>
    </ItemType>
  </ItemTypes>
</MXML>";

        // ... a facet of functions with a grid ...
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
  </FacetTypes>
</RuleSet>";

        // ... whose columns are both attributes.
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""Grid"">
      <ContentDefinitions>
        <ContentDefinition Key=""Functions"">
          <Groups>
            <Group Key=""General"">
              <Attribute Key=""AT_NAME"" />
              <Attribute Key=""AT_DESC"" />
            </Group>
          </Groups>
        </ContentDefinition>
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>";

        // The API names that the method and the rules are listed by.
        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_DESC.ApiName"">description</String>
  <String Key=""AttributeType.AT_LINKS.ApiName"">links</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""FacetType.Functions.ApiName"">functions</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
</Strings>";

        // The header of the tenant's pages holds the search.
        private const string NAVIGATION = @"<Navigation xmlns=""http://schemas.vendor.example/configuration/v3"">
  <Item Key=""search"" Location=""Header"" Type=""Search"" />
</Navigation>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mvc-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IStorage _storage;
        private readonly IDisposable _thread;
        private readonly FixedStorageContext _context;
        private readonly string _viewer;
        private readonly string _noRole;

        public MvcJobTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            Directory.CreateDirectory(_folder);
            _storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "functions.symx"), noBackup: true);
            var serializer = new DotNetFrameworkXmlSerializer();
            _storage.SetObject<IMethod>((Method)serializer.Deserialize(METHOD, typeof(Method)));
            _storage.SetObject((RuleSet)serializer.Deserialize(RULE_SET, typeof(RuleSet)));
            _storage.SetObject((Views)serializer.Deserialize(VIEWS, typeof(Views)));
            _storage.SetObject((Navigation)serializer.Deserialize(NAVIGATION, typeof(Navigation)));
            _storage.SetObject(CultureInfo.InvariantCulture.TwoLetterISOLanguageName, (Strings)serializer.Deserialize(STRINGS, typeof(Strings)));
            foreach (var (key, name) in new[] { ("order", "Check order"), ("ship", "Ship goods") })
            {
                var item = _storage.CreateTransientItem(ItemKind.OBJ);
                item.Type = "OT_FUNC";
                item.OriginKey = key;
                item.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, name);
                _storage.StoreWithDependencies(item);
            }

            // A viewer, and a user whom no role was given.
            _viewer = User("viewer", "ATX_ROLE_VIEWER");
            _noRole = User("guest");

            _thread = ThreadManager.CreateCurrentThreadContext();
            // As ServicesConfig registers it: compiling a context initializes the data sources of its facet views.
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            // The tenant's storage context, as FixedCollectionContext.GetStorageContext builds it, is the one the
            // context service hands the binders and the signed-in principal.
            _context = new FixedStorageContext(null, StorageMetaData.Empty, _storage);
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(_context, () => Role.Viewer));
            var viewer = _context.Storage.LoadByOriginKey<IUser>(_viewer);
            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(viewer.Name, viewer));
        }

        public void Dispose()
        {
            _thread.Dispose();
            _context.Dispose();
            _storage.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // A facet view's data as JSON: the selection the program's binder builds from the facet and view in the route.
        // A user without the route's role gets no selection, and Data refuses to run without one.
        [Fact]
        public void FacetData_ListsTheViewsElements_WithoutRoleIsRefused()
        {
            var controller = Controller(new FacetController(), "Facet", "Data", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" });
            var selection = Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection");

            var json = JObject.Parse(((ContentResult)controller.Data(selection, null, null, null, null)).Content);

            Assert.Equal(new[] { "Check order", "Ship goods" }, json["data"]["list"].Select(e => (string)e["AT_NAME"]).OrderBy(n => n));

            var guest = Controller(new FacetController(), "Facet", "Data", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, _noRole);
            Assert.Throws<ParameterException>(() => guest.Data(Bind<FacetViewSelection>(guest, new FacetViewSelectionBinder(), "selection"), null, null, null, null));
        }

        // The property grid of an element: its attribute values; an element the storage does not hold gives a warning.
        [Fact]
        public void PropertyGridData_OfAnElement_HoldsItsValues_UnknownElementIsAWarning()
        {
            var controller = Controller(new DetailsController(), "Details", "PropertyGridData", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, query: new NameValueCollection { ["contextKey"] = "order" });

            var json = JObject.Parse(((ContentResult)controller.PropertyGridData(Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"), null)).Content);

            Assert.Equal("order", (string)json["key"]);
            Assert.Equal("Check order", (string)json["data"]["AT_NAME"]);

            var unknown = Controller(new DetailsController(), "Details", "PropertyGridData", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, query: new NameValueCollection { ["contextKey"] = "no-such-element" });
            var warning = JObject.Parse(((ContentResult)unknown.PropertyGridData(Bind<FacetViewSelection>(unknown, new FacetViewSelectionBinder(), "selection"), null)).Content);
            Assert.Equal((int)OperationResultType.Warning, (int)warning["opResult"]["Type"]);
        }

        // The legacy REST API (route API_REST_ELEMENTS): the elements of a facet view by API names; a facet that does
        // not exist is refused by the binder, and the action answers with the error.
        [Fact]
        public void RestElements_ListsTheFacetViewsElements_UnknownFacetIsRefused()
        {
            var controller = Controller(new RestController(), "Rest", "Elements", new { methodType = "viewer", facetName = "functions", facetViewKey = "grid" });

            var result = controller.Elements(Bind<RestParameters>(controller, new RestParametersBinder(), "parameters"));
            var json = JToken.FromObject(result.Data, Newtonsoft.Json.JsonSerializer.Create(result.SerializerSettings));

            Assert.Equal(2, (int)json["count"]);
            Assert.Equal(new[] { "Check order", "Ship goods" }, json["items"].Select(e => (string)e["attributes"]["name"].First.First).OrderBy(n => n));

            var refused = Controller(new RestController(), "Rest", "Elements", new { methodType = "viewer", facetName = "no-such-facet", facetViewKey = "grid" });
            var error = refused.Elements(Bind<RestParameters>(refused, new RestParametersBinder(), "parameters"));
            var errors = JToken.FromObject(error.Data, Newtonsoft.Json.JsonSerializer.Create(error.SerializerSettings));
            Assert.Equal("Error", (string)errors["type"]);
            Assert.Equal("The requested facet no-such-facet does not exist.", (string)errors["data"][0]["error"]);
        }

        // The menu: the header child action builds its menu model for the signed-in user from the navigation of the
        // tenant's configuration; the toolbar data of no selected element is refused.
        [Fact]
        public void HeaderMenuModel_HoldsTheNavigationsHeaderItems_ToolbarWithoutSelectionIsRefused()
        {
            var controller = Controller(new MenuController(), "Menu", "Header", new { data = "viewer", lcid = "1033" });
            // A child action of the layout's view, as Html.Action runs it.
            controller.ControllerContext.RouteData.DataTokens["ParentActionViewContext"] = new ViewContext(controller.ControllerContext, new NoView(), new ViewDataDictionary(), new TempDataDictionary(), new StringWriter());

            var model = (MenuModel)((ViewResult)controller.Header(_context, "viewer")).Model;

            Assert.Equal(new[] { "Access", "Viewer" }, model.CurrentUserRoles.Select(r => r.ToString()).OrderBy(r => r));
            Assert.Equal(new[] { "search" }, model.NavigationItems.Select(i => i.Key));

            var refused = Controller(new MenuController(), "Menu", "ToolbarData", new { data = "viewer", lcid = "1033" });
            var error = JObject.Parse(((ContentResult)refused.ToolbarData(null, null)).Content);
            Assert.Equal((int)OperationResultType.Error, (int)error["opResult"]["Type"]);
            Assert.Equal("No element is selected.", (string)error["opResult"]["Message"]);
        }

        private string User(string name, params string[] roles)
        {
            var user = _storage.CreateTransientUser(name);
            user.EnsureOriginKey();
            foreach (var role in roles)
            {
                user.SetAttributeValue(role, CultureInfo.InvariantCulture, true);
            }
            _storage.StoreWithDependencies(user);
            return user.OriginKey;
        }

        // A request of the signed-in user (the viewer unless given) on the route values given; the BasePlugin pages'
        // routes ({storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/...) carry the role as "data".
        private T Controller<T>(T controller, string name, string action, object values, string user = null, NameValueCollection query = null)
            where T : Controller
        {
            var routeData = new RouteData();
            routeData.Values["storagecollection"] = "tests";
            routeData.Values["tenant"] = "tenant";
            routeData.Values["controller"] = name;
            routeData.Values["action"] = action;
            foreach (var pair in new RouteValueDictionary(values))
            {
                routeData.Values[pair.Key] = pair.Value;
            }
            routeData.DataTokens["area"] = "BasePlugin";
            var http = new FakeHttpContext(new EvvitorPrincipal(_context, _context.Storage.LoadByOriginKey<IUser>(user ?? _viewer)), query ?? new NameValueCollection());
            controller.ControllerContext = new ControllerContext(http, routeData, controller);
            controller.Url = new UrlHelper(controller.ControllerContext.RequestContext);
            return controller;
        }

        private static T Bind<T>(Controller controller, IModelBinder binder, string name)
        {
            var context = controller.ControllerContext;
            var bindingContext = new ModelBindingContext
            {
                ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(T)),
                ModelName = name,
                ModelState = controller.ViewData.ModelState,
                ValueProvider = new ValueProviderCollection
                {
                    new NameValueCollectionValueProvider(context.HttpContext.Request.QueryString, CultureInfo.InvariantCulture),
                    new RouteDataValueProvider(context)
                }
            };
            return (T)binder.BindModel(context, bindingContext);
        }

        private sealed class NoView : IView
        {
            public void Render(ViewContext viewContext, TextWriter writer)
            {
            }
        }

        private sealed class FakeHttpContext : HttpContextBase
        {
            private readonly FakeRequest _request;
            private readonly FakeResponse _response = new FakeResponse();

            public FakeHttpContext(IPrincipal user, NameValueCollection query)
            {
                User = user;
                _request = new FakeRequest(query);
            }

            public override IPrincipal User { get; set; }
            public override HttpRequestBase Request => _request;
            public override HttpResponseBase Response => _response;
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
            public override HttpSessionStateBase Session => null;
        }

        private sealed class FakeRequest : HttpRequestBase
        {
            public FakeRequest(NameValueCollection query)
            {
                QueryString = query;
            }

            public override NameValueCollection QueryString { get; }
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override NameValueCollection Form { get; } = new NameValueCollection();
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public override Stream InputStream { get; } = new MemoryStream();
            public override string HttpMethod => "GET";
            public override string ApplicationPath => "/";
        }

        private sealed class FakeResponse : HttpResponseBase
        {
            public override CancellationToken ClientDisconnectedToken => CancellationToken.None;
            public override int StatusCode { get; set; } = 200;
            public override bool TrySkipIisCustomErrors { get; set; }
        }
    }
}
