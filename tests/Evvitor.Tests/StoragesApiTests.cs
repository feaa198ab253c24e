using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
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
    // entry and the storage selection service. Here the storages are memory storages, made from the shipped configuration
    // templates by the program's database storage selection (TemplateStorageSelection), and the system administration
    // application is one of the test's own while it runs.
    public class StoragesApiTests : IDisposable
    {
        private readonly string _collection = "c" + Guid.NewGuid().ToString("N");
        private static readonly FieldInfo SysAdminApplicationField = typeof(WebApplication).GetField("_sysAdminApplication", BindingFlags.NonPublic | BindingFlags.Static);

        private readonly IDisposable _thread;
        private readonly object _formerSysAdminApplication;
        private readonly SysAdminContext _sysAdminContext;
        private readonly StorageCollectionContext _collectionContext;
        private readonly string _pool;
        private readonly TemplateStorageSelection _selection = new TemplateStorageSelection();

        public StoragesApiTests()
        {
            _thread = ThreadManager.CreateCurrentThreadContext();
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));

            // As ServicesConfig and the base plugin register them at start.
            ServiceLocator.Current.RegisterInstance<IStorageSelectionService>(_selection);
            ServiceLocator.Current.RegisterInstance<IContextService>(WebApplication.ContextService);
            ServiceLocator.Current.RegisterInstance<IUserService>(new WebUserService());
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            // A system administration application of the test's own, made as WebApplication's type initializer makes it.
            _formerSysAdminApplication = SysAdminApplicationField.GetValue(null);
            _sysAdminContext = new SysAdminContext();
            SysAdminApplicationField.SetValue(null, Activator.CreateInstance(typeof(WebApplication), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { "_sysadmin", "_admin", _sysAdminContext, null }, null));

            // The system administration storage, made from its shipped template by the selection service: a pool and
            // the collection in that pool, made from its template.
            Assert.True(_selection.TryCreateSysAdmin(out var sysAdmin));
            _pool = Item(sysAdmin, "OTX_EVVITOR_DATABASE_POOL", null).OriginKey;
            _selection.CreateStorageCollection(_sysAdminContext, _collection, _pool);
            var application = WebApplication.GetWebApplication(_collection, "_admin");
            // Compiled again here: the context compilation services registered above are this thread's.
            application.Reset();
            _collectionContext = (StorageCollectionContext)application.StorageContext;

            // The collection's storage "alpha", made from the collection's default template.
            _selection.CreateStorage(_collectionContext, "alpha", _pool);
        }

        public void Dispose()
        {
            HttpContext.Current = null;
            _collectionContext.Dispose();
            SysAdminApplicationField.SetValue(null, _formerSysAdminApplication);
            _sysAdminContext.Dispose();
            StorageCollectionMetaData.TryRemove(_collection, out _);
            _thread.Dispose();
        }

        // The storages of the collection: its one created storage, listed with its pool and the default template and under
        // its own URL; version 2 tells it created, and a storage the collection does not know is not found.
        [Fact]
        public void Storages_AreListed_CreationStatusOfUnknownIsNotFound()
        {
            SignIn();

            var (status, body) = ApiTestHost.SendJson(HttpMethod.Get, $"/{_collection}/_admin/_api/v1/storages");

            Assert.True(status == HttpStatusCode.OK, status + ": " + body);
            var storage = Assert.Single(body["values"]);
            Assert.Equal($"http://127.0.0.1/{_collection}/alpha/", (string)storage["appUrl"]);
            Assert.Equal(_pool, (string)storage["pool"]);
            Assert.Equal(TemplateStorageSelection.DEFAULT_TEMPLATE, (string)storage["templateId"]);
            Assert.True((bool)ApiTestHost.SendJson(HttpMethod.Get, $"/{_collection}/_admin/_api/v2/storages/alpha/creationstatus").Body["isCreated"]);
            Assert.Equal(HttpStatusCode.NotFound, ApiTestHost.Send(HttpMethod.Get, $"/{_collection}/_admin/_api/v2/storages/beta/creationstatus").Status);
        }

        // Creating a storage (connected to the collection's default template): a user whose role does not let him insert a
        // storage is unauthorized; an administrator's request creates it from the template, listed as created, with the
        // cultures (German added to the template's English) and the local user it asks for.
        [Fact]
        public void Create_WithoutRoleIsUnauthorized_ByAnAdministratorIsCreated()
        {
            var user = new JObject { ["type"] = "user", ["email"] = "ann@example.com", ["role"] = "Editor" };
            var storage = new JObject { ["id"] = "beta", ["title"] = "Beta", ["pool"] = _pool, ["defaultDataCulture"] = 1033,
                                        ["mandatoryCultures"] = new JArray(1033), ["optionalCultures"] = new JArray(1031), ["users"] = new JArray(user) };
            SignIn();

            Assert.Equal(HttpStatusCode.Unauthorized, ApiTestHost.Send(HttpMethod.Post, $"/{_collection}/_admin/_api/v1/storages", storage).Status);
            SignIn("ATX_ROLE_ADMINISTRATOR", "ATX_ROLE_EDITOR", "ATX_ROLE_VIEWER");
            var (status, body) = ApiTestHost.SendJson(HttpMethod.Post, $"/{_collection}/_admin/_api/v1/storages", storage);

            Assert.True(status == HttpStatusCode.OK, status + ": " + body);
            Assert.True((bool)ApiTestHost.SendJson(HttpMethod.Get, $"/{_collection}/_admin/_api/v2/storages/beta/creationstatus").Body["isCreated"]);
            Assert.Equal(new[] { 1033, 1031 }, body["dataCultures"].Values<int>());
            var beta = (IContext)WebApplication.GetWebApplication(_collection, "beta").StorageContext;
            Assert.NotNull(beta.Storage.FindEntity<IUser>("ATX_PROFILE_EMAIL", "ann@example.com", CultureInfo.InvariantCulture, PermissionType.None, "UTX_WebUser"));
        }

        // A storage asked for with a culture that does not exist is refused, and the storage entry already made for it is
        // deleted again.
        [Fact]
        public void Create_WithUnknownCulture_IsRefusedAndTheStorageDeleted()
        {
            var storage = new JObject { ["id"] = "gamma", ["title"] = "Gamma", ["pool"] = _pool, ["defaultDataCulture"] = 1033, ["optionalCultures"] = new JArray(4242) };
            SignIn("ATX_ROLE_ADMINISTRATOR", "ATX_ROLE_EDITOR", "ATX_ROLE_VIEWER");

            var (status, body) = ApiTestHost.SendJson(HttpMethod.Post, $"/{_collection}/_admin/_api/v1/storages", storage);

            Assert.True(status == HttpStatusCode.BadRequest, status + ": " + body);
            Assert.Null(_collectionContext.Storage.FindEntity<IItem>("AT_ID", "gamma", CultureInfo.InvariantCulture, PermissionType.None, "OTX_STORAGE"));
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

        // An entry of the given type, with its id if it has one.
        internal static IItem Item(IStorage storage, string type, string id, Action<IItem> setUp = null)
        {
            var item = storage.CreateTransientItem(ItemKind.SYS);
            item.Type = type;
            item.EnsureOriginKey();
            if (id != null)
            {
                item.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, id);
            }
            setUp?.Invoke(item);
            storage.StoreWithDependencies(item);
            return item;
        }
    }
}
