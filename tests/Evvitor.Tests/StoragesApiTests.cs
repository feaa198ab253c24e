using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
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
using Evvitor.Base.WebUtilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web;
using Evvitor.Web.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The tenant provisioning API ({storagecollection}/_admin/_api/v1|v2/storages), called as the program routes it:
    // the binder hands the actions the current web application's context, which for the "_admin" tenant is the
    // storage collection's context that WebApplication builds from the system administration storage's collection
    // entry and the storage selection service. Here the storages are memory storages of the test's own, handed out by
    // a selection service of the test (the program's selection services open SQL Server databases only), and the
    // system administration application is one of the test's own while it runs.
    public class StoragesApiTests : IDisposable
    {
        // The types the system administration, the collection and the tenants use: collections and storages with
        // their id, name, pool and creation flag; the templates the storages are connected to.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_ID"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" />
    <AttributeType Key=""AT_VALID_UNTIL"" DataType=""Timestamp"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_POOL"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_STORAGE_CREATED"" DataType=""Boolean"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OTX_STORAGE_COLLECTION"" Kind=""SYS"" />
    <ItemType Key=""OTX_STORAGE"" Kind=""SYS"" />
    <ItemType Key=""OTX_POOL"" Kind=""SYS"" />
    <ItemType Key=""OTX_CONFIGURATION_TEMPLATE"" Kind=""SYS"" />
    <ItemType Key=""CTX_USE_TEMPLATE"" Kind=""CXN"">
      <Connections>
        <Connection Source=""OTX_STORAGE"" Target=""OTX_CONFIGURATION_TEMPLATE"" />
      </Connections>
    </ItemType>
  </ItemTypes>
</MXML>";

        // The system administration's storage collections and the collection's storages; the storages' grid checks an
        // insert in editor mode (MapToEditorMode), so the user's permissions decide it.
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""StorageCollections"" DefaultView=""Grid"">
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
    <FacetType Name=""Storages"" DefaultView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid""><DataSource Implementation=""GridDataSource""><Setting key=""MapToEditorMode"" value=""true"" /></DataSource></FacetView>
      </FacetViews>
      <ElementTypes>
        <ElementType Name=""Storage"">
          <Mappings>
            <Mapping EntityTypeString=""OTX_STORAGE"" Type=""Item"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""Grid"">
      <ContentDefinitions>
        <ContentDefinition Key=""StorageCollections"" />
        <ContentDefinition Key=""Storages"" />
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>";

        private const string HASH = "storages-template-1";

        // Their API names.
        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_ID.ApiName"">id</String>
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_DESC.ApiName"">description</String>
  <String Key=""AttributeType.AT_VALID_UNTIL.ApiName"">validuntil</String>
  <String Key=""AttributeType.ATX_POOL.ApiName"">pool</String>
  <String Key=""AttributeType.ATX_STORAGE_CREATED.ApiName"">created</String>
  <String Key=""ItemType.OTX_STORAGE_COLLECTION.ApiName"">storagecollection</String>
  <String Key=""ItemType.OTX_STORAGE.ApiName"">storage</String>
  <String Key=""ItemType.OTX_POOL.ApiName"">pool</String>
  <String Key=""ItemType.OTX_CONFIGURATION_TEMPLATE.ApiName"">template</String>
  <String Key=""ItemType.CTX_USE_TEMPLATE.ApiName"">usetemplate</String>
  <String Key=""FacetType.StorageCollections.ApiName"">storagecollections</String>
  <String Key=""ElementType.StorageCollection.ApiName"">storagecollection</String>
  <String Key=""FacetType.Storages.ApiName"">storages</String>
  <String Key=""ElementType.Storage.ApiName"">storage</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
</Strings>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "storages-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _collection = "c" + Guid.NewGuid().ToString("N");
        private readonly List<IStorage> _storages = new List<IStorage>();
        private static readonly FieldInfo SysAdminApplicationField = typeof(WebApplication).GetField("_sysAdminApplication", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly IDisposable _thread;
        private readonly object _formerSysAdminApplication;
        private readonly SysAdminContext _sysAdminContext;
        private readonly StorageCollectionContext _collectionContext;
        private readonly StorageContext _tenantContext;
        private readonly string _pool;
        private readonly string _template;
        private readonly MemoryStorageSelection _selection = new MemoryStorageSelection();

        public StoragesApiTests()
        {
            Directory.CreateDirectory(_folder);
            _thread = ThreadManager.CreateCurrentThreadContext();
            var template = Template();

            // The system administration storage: a pool and the collection, created, in that pool.
            _selection.SysAdmin = Storage(template);
            _pool = Item(_selection.SysAdmin, "OTX_POOL", null).OriginKey;
            Item(_selection.SysAdmin, "OTX_STORAGE_COLLECTION", _collection, i => i.SetAttributeValue("ATX_POOL", CultureInfo.InvariantCulture, _pool));

            // The collection's storage: the storage "alpha", created from the template (the connection to the template
            // entry names its file).
            var collection = Storage(template);
            _selection.Collections[_collection] = collection;
            var templateItem = Item(collection, "OTX_CONFIGURATION_TEMPLATE", null, i => i.SetAttributeValue("application/x-attribute.system-template-filename", CultureInfo.InvariantCulture, template));
            _template = templateItem.OriginKey;
            var alpha = Item(collection, "OTX_STORAGE", "alpha", i => i.SetAttributeValue("ATX_POOL", CultureInfo.InvariantCulture, _pool));
            var use = collection.CreateTransientItem(ItemKind.CXN);
            use.Type = "CTX_USE_TEMPLATE";
            use.AddSourceItem(alpha);
            use.AddTargetItem(templateItem);
            collection.StoreWithDependencies(use);

            // As ServicesConfig and the base plugin register them at start.
            ServiceLocator.Current.RegisterInstance<IStorageSelectionService>(_selection);
            ServiceLocator.Current.RegisterInstance<IContextService>(WebApplication.ContextService);
            ServiceLocator.Current.RegisterInstance<IUserService>(new WebUserService());
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            // A system administration application of the test's own, made as WebApplication's type initializer makes it,
            // with its storage set as the storage selection service sets it when it creates the storage.
            _formerSysAdminApplication = SysAdminApplicationField.GetValue(null);
            _sysAdminContext = new SysAdminContext();
            SysAdminApplicationField.SetValue(null, Activator.CreateInstance(typeof(WebApplication), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { "_sysadmin", "_admin", _sysAdminContext, null }, null));
            _sysAdminContext.SetStorage(_selection.SysAdmin);
            // The collection's web application, and the storage's over its own storage, as the selection service builds
            // it when it creates the storage.
            var application = WebApplication.GetWebApplication(_collection, "_admin");
            // Compiled again here: the context compilation services registered above are this thread's.
            application.Reset();
            _collectionContext = (StorageCollectionContext)application.StorageContext;
            _tenantContext = WebApplication.GetWebApplication(_collectionContext, "alpha", Storage(template)).StorageContext;
        }

        public void Dispose()
        {
            HttpContext.Current = null;
            _tenantContext.Dispose();
            _collectionContext.Dispose();
            SysAdminApplicationField.SetValue(null, _formerSysAdminApplication);
            _sysAdminContext.Dispose();
            StorageCollectionMetaData.TryRemove(_collection, out _);
            _thread.Dispose();
            foreach (var storage in _storages)
            {
                storage.Dispose();
            }
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // The storages of the collection: its one created storage, listed with its pool and template and under its own
        // URL; version 2 tells it created, and a storage the collection does not know is not found.
        [Fact]
        public void Storages_AreListed_CreationStatusOfUnknownIsNotFound()
        {
            SignIn();

            var (status, body) = ApiTestHost.SendJson(HttpMethod.Get, $"/{_collection}/_admin/_api/v1/storages");

            Assert.True(status == HttpStatusCode.OK, status + ": " + body);
            var storage = Assert.Single(body["values"]);
            Assert.Equal($"http://127.0.0.1/{_collection}/alpha/", (string)storage["appUrl"]);
            Assert.Equal(_pool, (string)storage["pool"]);
            Assert.Equal(_template, (string)storage["templateId"]);
            Assert.True((bool)ApiTestHost.SendJson(HttpMethod.Get, $"/{_collection}/_admin/_api/v2/storages/alpha/creationstatus").Body["isCreated"]);
            Assert.Equal(HttpStatusCode.NotFound, ApiTestHost.Send(HttpMethod.Get, $"/{_collection}/_admin/_api/v2/storages/beta/creationstatus").Status);
        }

        // Creating a storage: a user whose role does not let him insert a storage is unauthorized; an administrator's
        // request is refused as the request's role (the storages routes carry none: a viewer's) creates no storage,
        // and the storage entry it made is removed again.
        [Fact]
        public void Create_WithoutRoleIsUnauthorized_ForTheViewersRouteIsRefused()
        {
            var storage = new JObject { ["id"] = "beta", ["title"] = "Beta", ["templateId"] = _template, ["pool"] = _pool };
            SignIn();

            Assert.Equal(HttpStatusCode.Unauthorized, ApiTestHost.Send(HttpMethod.Post, $"/{_collection}/_admin/_api/v1/storages", storage).Status);
            SignIn("ATX_ROLE_ADMINISTRATOR", "ATX_ROLE_EDITOR", "ATX_ROLE_VIEWER");
            var (status, body) = ApiTestHost.SendJson(HttpMethod.Post, $"/{_collection}/_admin/_api/v1/storages", storage);

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Unable to create storage. (The storage could not be created.)", (string)body["message"]);
            var entries = _collectionContext.Storage.FindEntities<IItem>(null, new[] { "OTX_STORAGE" }, null, null, null, null, PermissionType.None);
            Assert.Equal("alpha", Assert.Single(entries).GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture));
        }

        // A signed-in user of the collection (in the roles given) on a request with the route values of the storages
        // routes (the collection, and the tenant default "_admin"): the collection's web application is the current one.
        private void SignIn(params string[] roles)
        {
            var user = MvcTestHost.User(_collectionContext.Storage, "user" + Guid.NewGuid().ToString("N"), roles);
            ApiTestHost.SignIn(_collectionContext, _collectionContext.Storage.LoadByOriginKey<IUser>(user), $"http://127.0.0.1/{_collection}/_admin/_api/v1/storages");
            var routeValues = HttpContext.Current.Request.RequestContext.RouteData.Values;
            routeValues["storagecollection"] = _collection;
            routeValues["tenant"] = "_admin";
        }

        // The configuration template file (a file storage) that every storage here is made from.
        private string Template()
        {
            var path = Path.Combine(_folder, "template.symx");
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.CreateFileStorage(path, noBackup: true);
            var serializer = new DotNetFrameworkXmlSerializer();
            storage.SetObject(new EvvitorConfigurationTemplate { Id = "storages", Name = "Storages", Filename = path });
            storage.SetMethod((Method)serializer.Deserialize(METHOD, typeof(Method)));
            storage.SetObject((RuleSet)serializer.Deserialize(RULE_SET, typeof(RuleSet)));
            storage.SetObject((Views)serializer.Deserialize(VIEWS, typeof(Views)));
            storage.SetObject(typeof(Strings), CultureInfo.InvariantCulture.TwoLetterISOLanguageName, (Strings)serializer.Deserialize(STRINGS, typeof(Strings)));
            storage.Save();
            storage.Dispose();
            // The hash of the template's content, that a storage made from it keeps.
            return TestHost.WriteTemplateHash(path, HASH);
        }

        // A new memory storage made from the template: its configuration, the template and its hash, a data culture.
        private IStorage Storage(string template)
        {
            var storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(storage, METHOD, RULE_SET, VIEWS, STRINGS);
            storage.SetObject(new EvvitorConfigurationTemplate { Id = "storages", Name = "Storages", Filename = template });
            storage.SetObject("SHA1Hash", HASH);
            _storages.Add(storage);
            return storage;
        }

        // An entry of the given type; one with an id is a created collection or storage.
        private static IItem Item(IStorage storage, string type, string id, Action<IItem> setUp = null)
        {
            var item = storage.CreateTransientItem(ItemKind.SYS);
            item.Type = type;
            item.EnsureOriginKey();
            if (id != null)
            {
                item.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, id);
                item.SetAttributeValue("ATX_STORAGE_CREATED", CultureInfo.InvariantCulture, true);
            }
            setUp?.Invoke(item);
            storage.StoreWithDependencies(item);
            return item;
        }
    }
}
