using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The user, permalink and file APIs, called as the program routes them: the _api routes of
    // RouteConfig.RegisterRoutesBeforePlugins in Web API's own pipeline (in memory), the binders handing the
    // actions the context of the signed-in user's storage (a file storage of the test's own).
    public class AdminApiTests : IDisposable
    {
        private const string BASE = "http://127.0.0.1/files/tenant/_api/v1/";

        // A method with functions, permalinks and web users (and the links every method has) ...
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_LINKS"" DataType=""LinksValue"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LINK_HASH"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_LINK_PROPERTIES"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"" />
    <ItemType Key=""LNK_PERMANENT"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_ID"" />
        <AttributeType Key=""ATX_LINK_HASH"" />
        <AttributeType Key=""ATX_LINK_PROPERTIES"" />
      </AttributeTypes>
    </ItemType>
  </ItemTypes>
  <UserTypes>
    <UserType Key=""UTX_WebUser"" />
  </UserTypes>
</MXML>";

        // ... a Users facet (API name "users") with the FullData view (API name "full") that the user API reads,
        // and a Processes facet whose functions get permalinks.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""Grid"">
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
    <FacetType Name=""Users"" DefaultView=""FullData"">
      <FacetViews>
        <FacetView Key=""FullData"" Type=""Grid"" />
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

        // The views of both facets, without columns of their own.
        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""Grid"">
      <ContentDefinitions>
        <ContentDefinition Key=""Processes"" />
      </ContentDefinitions>
    </ViewDefinition>
    <ViewDefinition Key=""FullData"">
      <ContentDefinitions>
        <ContentDefinition Key=""Users"" />
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>";

        private static readonly Lazy<HttpConfiguration> Configuration = new Lazy<HttpConfiguration>(() =>
        {
            // The program's _api routes, once a process (another test may have registered them).
            if (!RouteTable.Routes.OfType<Route>().Any(r => r.DataTokens?.ContainsKey("ControllerType") == true))
            {
                RouteConfig.RegisterRoutesBeforePlugins(RouteTable.Routes);
            }

            var configuration = GlobalConfiguration.Configuration;
            // The web host finds the controllers in the assemblies the build manager lists; here, the program's.
            configuration.Services.Replace(typeof(IAssembliesResolver), new ProgramAssemblies());
            configuration.EnsureInitialized();
            return configuration;
        });

        private readonly IDisposable _thread;
        private readonly FixedContext _context;
        private readonly IUser _admin;
        private readonly IUser _viewer;
        private IUser _user;

        public AdminApiTests()
        {
            var storage = ApiTestHost.CreateStorage();
            StorageConfiguration.Configure(storage);
            storage.SetMethod((Method)new DotNetFrameworkXmlSerializer().Deserialize(METHOD, typeof(Method)));
            storage.SetObject((RuleSet)new DotNetFrameworkXmlSerializer().Deserialize(RULE_SET, typeof(RuleSet)));
            storage.SetObject((Views)new DotNetFrameworkXmlSerializer().Deserialize(VIEWS, typeof(Views)));
            var strings = storage.GetObject<Strings>(CultureInfo.InvariantCulture.TwoLetterISOLanguageName);
            strings.TryAddString("FacetType.Users.ApiName", "users");
            strings.TryAddString("FacetType.Processes.ApiName", "processes");
            strings.TryAddString("FacetView.FullData.ApiName", "full");
            strings.TryAddString("FacetView.Grid.ApiName", "full");
            strings.TryAddString("ElementType.User.ApiName", "user");
            strings.TryAddString("ElementType.Function.ApiName", "function");
            strings.TryAddString("ItemType.OT_FUNC.ApiName", "function");
            strings.TryAddString("ItemType.LNK_PERMANENT.ApiName", "permalink");
            strings.TryAddString("AttributeType.AT_LINKS.ApiName", "links");
            strings.TryAddString("AttributeType.AT_ID.ApiName", "id");
            strings.TryAddString("AttributeType.ATX_LINK_HASH.ApiName", "linkhash");
            strings.TryAddString("AttributeType.ATX_LINK_PROPERTIES.ApiName", "linkproperties");
            strings.TryAddString("UserType.UTX_WebUser.ApiName", "webuser");
            storage.SetObject(typeof(Strings), CultureInfo.InvariantCulture.TwoLetterISOLanguageName, strings);
            // The file protocol that the files API uses by default: files kept in the storage.
            var fileProtocols = new FileProtocols();
            fileProtocols.OrderedSettings.Add(new FileProtocolSetting { Key = "Storage", Implementation = "StorageFileProtocol" });
            storage.SetObject(fileProtocols);
            // The storage's one data culture, its default.
            ApiTestHost.AddCulture(storage);
            _admin = User(storage, "admin", "ATX_ROLE_ADMINISTRATOR", "ATX_ROLE_EDITOR", "ATX_ROLE_VIEWER");
            _viewer = User(storage, "viewer", "ATX_ROLE_VIEWER");

            _thread = ThreadManager.CreateCurrentThreadContext();
            // As ServicesConfig registers it at start: compiling a context initializes the data sources of its facet views.
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            _context = new TenantStorageContext(storage, "http://127.0.0.1/files/tenant/");
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(_context, () => Role.Administrator));
            // As the web's user service does: the user signed in on the request.
            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(() => _user.Name, () => _user));
            SignIn(_admin);
        }

        public void Dispose()
        {
            HttpContext.Current = null;
            _context.Dispose();
            _thread.Dispose();
        }

        // User admin: an administrator creates a user (Location names it) and reads it back; a missing id is not
        // found, and a user without the administrator role is refused.
        [Fact]
        public void User_CreatedByAnAdministrator_IsReadBack_MissingIdOrNoAdminIsRefused()
        {
            var id = Guid.NewGuid().ToString();
            var element = new JObject { ["id"] = id, ["properties"] = new JObject { ["type"] = "user" } };

            var created = Send(HttpMethod.Post, "users", new StringContent(element.ToString(), Encoding.UTF8, "application/json"));

            Expect(HttpStatusCode.Created, created);
            Assert.Equal(BASE + "users/" + id, created.Headers.Location.ToString());
            Assert.Equal(id, (string)JObject.Parse(Send(HttpMethod.Get, "users/" + id).Content.ReadAsStringAsync().Result)["id"]);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "users/" + Guid.NewGuid()).StatusCode);
            SignIn(_viewer);
            var refused = Send(HttpMethod.Get, "users/" + id);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("at least administrator", refused.Content.ReadAsStringAsync().Result);
        }

        // Permalinks: one made for a function resolves as PermaLinkGoController resolves a /go/{id} request (the
        // storage's permalink, its target valid for the user, expanded into the link to the function's view); an unknown
        // permalink resolves to nothing.
        [Fact]
        public void PermaLink_MadeForAFunction_ResolvesToIt_UnknownIsNone()
        {
            Function("check-order");

            var made = Send(HttpMethod.Post, "permalinks?contextKey=check-order&facet=processes&view=full", new StringContent("{\"linkType\":\"independentOfVersion\"}", Encoding.UTF8, "application/json"));

            Expect(HttpStatusCode.OK, made);
            var url = (string)JObject.Parse(made.Content.ReadAsStringAsync().Result)["urlIndependentOfVersion"];
            var link = _context.Storage.GetPermaLink(url.Substring(url.LastIndexOf('/') + 1));
            Assert.True(link.HasValidTarget(_admin, _context));
            // As PermaLinkGoController sends the request on: the link expanded for the user, with the request's query.
            Assert.Contains("/BasePlugin/Facet/Index/Processes.html#/goto/grid/check-order/", link.GetExpandedLinkUrlString("http://127.0.0.1", "files", "tenant", _admin, _context, new Dictionary<string, string>()));
            Assert.Null(_context.Storage.GetPermaLink(GuidUtility.ToShortGuidString(Guid.NewGuid())));
        }

        // Multi-selection: a selection stored through SelectionInfoV1 lists its elements until it is deleted; then it
        // is not found.
        [Fact]
        public void SelectionInfo_Stored_ListsItsElements_DeletedIsNotFound()
        {
            Function("check-order");

            var stored = Send(HttpMethod.Post, "selectioninfo", new StringContent("{\"selectionKeys\":[\"check-order\"]}", Encoding.UTF8, "application/json"));

            Expect(HttpStatusCode.Created, stored);
            var id = stored.Content.ReadAsAsync<string>().Result;
            Assert.Equal(BASE + "selectioninfo/" + id, stored.Headers.Location.ToString());
            var listed = JObject.Parse(Send(HttpMethod.Get, "selectioninfo/" + id).Content.ReadAsStringAsync().Result);
            Assert.Equal("check-order", (string)listed.SelectToken("$..id"));
            Assert.Equal(HttpStatusCode.NoContent, Send(HttpMethod.Delete, "selectioninfo/" + id).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "selectioninfo/" + id).StatusCode);
        }

        // Files: an upload is stored in the context's "Storage" file protocol and read back as sent; a file that
        // was never stored is not found.
        [Fact]
        public void File_Uploaded_IsReadBack_MissingIsNotFound()
        {
            var uploaded = Send(HttpMethod.Post, "file?mimeType=text/plain", new ByteArrayContent(Encoding.UTF8.GetBytes("order list")));

            Expect(HttpStatusCode.OK, uploaded);
            var id = (string)JObject.Parse(uploaded.Content.ReadAsStringAsync().Result)["id"];
            var read = Send(HttpMethod.Get, "file/" + id);
            Assert.Equal("order list", Encoding.UTF8.GetString(Convert.FromBase64String(read.Content.ReadAsAsync<string>().Result)));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "file/" + Guid.NewGuid() + ".txt").StatusCode);
        }

        private void Function(string originKey)
        {
            var function = _context.Storage.CreateTransientItem(ItemKind.OBJ);
            function.Type = "OT_FUNC";
            function.OriginKey = originKey;
            _context.Storage.StoreWithDependencies(function);
        }

        private static IUser User(IStorage storage, string name, params string[] roles)
        {
            var user = storage.CreateTransientUser(name);
            user.Type = "UTX_WebUser";
            user.EnsureOriginKey();
            foreach (var role in roles)
            {
                user.SetAttributeValue(role, CultureInfo.InvariantCulture, true);
            }

            storage.StoreWithDependencies(user);
            return user;
        }

        // As the authorize services do for a signed-in user: the principal on the request.
        private void SignIn(IUser user)
        {
            _user = user;
            ApiTestHost.SignIn(_context, user, BASE);
        }

        // The context the API binds for a tenant: the web application's tenant context answers with its own URL under
        // the application's (ContextBase: app URL + "_api/"); it needs the web application's system storage, so here a
        // fixed context over the test's storage, whose fixed chain knows no web URL, takes its URL the same way.
        private class TenantStorageContext : FixedContext
        {
            public TenantStorageContext(IStorage storage, string url)
                : base(storage, null, new ApplicationLayerStorageSettings { HooksDisabled = true }, false, url)
            {
            }

            public override string EvvitorWebApiBaseUrl => EvvitorWebAppUrl + "_api/";
        }

        private class ProgramAssemblies : IAssembliesResolver
        {
            public ICollection<System.Reflection.Assembly> GetAssemblies() => new[] { typeof(RouteConfig).Assembly };
        }

        private static void Expect(HttpStatusCode status, HttpResponseMessage response)
        {
            Assert.True(response.StatusCode == status, response.StatusCode + ": " + response.Content?.ReadAsStringAsync().Result);
        }

        private static HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null)
        {
            using (var invoker = new HttpMessageInvoker(new HttpServer(Configuration.Value), false))
            {
                return invoker.SendAsync(new HttpRequestMessage(method, BASE + path) { Content = content }, default).Result;
            }
        }
    }
}
