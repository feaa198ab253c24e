using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.WebHost;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web;
using Evvitor.Web.Services;
using Newtonsoft.Json.Linq;

namespace Evvitor.Tests
{
    // The setup the Web API tests share: a memory storage of the test's own with its configuration, the services the
    // API reads the context and the user from, the signed-in user on HttpContext.User, and the requests sent through
    // Web API's own pipeline (in memory) over the routes RouteConfig registers.
    internal static class ApiTestHost
    {
        // The tenant's URL in the program (storage collection "tests", storage "tenant") and its _api path.
        private const string TENANT_URL = "http://127.0.0.1/tests/tenant/";
        private const string API_URL = TENANT_URL + "_api/";

        // The Web API routes and controller search as the program registers them at start, with a route table of their
        // own (GlobalConfiguration does the same over RouteTable.Routes).
        private static readonly Func<HttpServer> NewServer = () =>
        {
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutesBeforePlugins(routes);
            return CreateServer(routes);
        };

        // Web API's pipeline over the given route table, with the program's controller search.
        internal static HttpServer CreateServer(RouteCollection routes)
        {
            var hostedRoutes = typeof(HttpControllerHandler).Assembly.GetType("System.Web.Http.WebHost.Routing.HostedHttpRouteCollection");
            var configuration = new HttpConfiguration((HttpRouteCollection)Activator.CreateInstance(hostedRoutes, routes, "/"))
            {
                IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always
            };
            RouteConfig.RegisterHttpControllerTypes(configuration);
            return new HttpServer(configuration);
        }

        private static Lazy<HttpServer> Server = new Lazy<HttpServer>(NewServer);

        // The context the API binds for a tenant, set up as the web's tenant context (TenantContext) is: hooks on, the key
        // of its storage entry (a GUID, as a new entry's origin key), its API URL the tenant's URL + "_api/"
        // (ContextBase). The web's needs the web application's system storage; here a fixed context over the test's
        // storage, whose fixed chain knows no key and no web URL.
        private sealed class TenantStorageContext : FixedContext, IStorageContext
        {
            internal TenantStorageContext(IStorage storage)
                : base(storage, null, new ApplicationLayerStorageSettings(), false, TENANT_URL)
            {
            }

            public override string Key { get; } = Guid.NewGuid().ToString();

            public override string EvvitorWebApiBaseUrl => EvvitorWebAppUrl + "_api/";

            public Role CurrentRole => ServiceLocator.Current.GetService<IContextService>().CurrentRole;

            public IUser CurrentUserEntity => Storage.CurrentUserEntity;

            public string CurrentUserName => Storage.CurrentUserName;

            public string StorageCollectionId => null;

            public StorageCollectionMetaData StorageCollectionMetaData => null;

            public string StorageId => null;

            public StorageMetaData StorageMetaData { get; } = StorageMetaData.Empty;
        }

        // A new, temporary memory storage.
        internal static IStorage CreateStorage()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            return PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
        }

        // The template, method, rules, views and the API names (invariant, and for the data culture English too), and
        // the one data culture.
        internal static void Configure(IStorage storage, string method, string ruleSet, string views, string strings)
        {
            var serializer = new DotNetFrameworkXmlSerializer();
            storage.SetObject(new EvvitorConfigurationTemplate { Id = "tests", Name = "Tests" });
            storage.SetMethod((Method)serializer.Deserialize(method, typeof(Method)));
            storage.SetObject((RuleSet)serializer.Deserialize(ruleSet, typeof(RuleSet)));
            storage.SetObject((Views)serializer.Deserialize(views, typeof(Views)));
            storage.SetObject(typeof(Strings), CultureInfo.InvariantCulture.TwoLetterISOLanguageName, (Strings)serializer.Deserialize(strings, typeof(Strings)));
            storage.SetObject(typeof(Strings), "en", (Strings)serializer.Deserialize(strings, typeof(Strings)));
            AddCulture(storage);
        }

        // The storage's one data culture, English, its default (as the storages keep their cultures).
        internal static void AddCulture(IStorage storage)
        {
            var culture = storage.CreateTransientItem(ItemKind.OBJ);
            culture.Type = "OTX_CONFIG_CULTURE";
            culture.EnsureOriginKey();
            culture.SetAttributeValue("ATX_LCID", CultureInfo.InvariantCulture, 1033);
            culture.SetAttributeValue("ATX_CULTURE_IS_DEFAULT", CultureInfo.InvariantCulture, true);
            storage.StoreWithDependencies(culture);
        }

        // As ServicesConfig registers it at start: compiling a context initializes the data sources of its facet views,
        // the hook services run the storage's hooks; the context service hands out the tenant's context, the web's user
        // service the user on the request.
        internal static IStorageContext RegisterServices(IStorage storage)
        {
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            return RegisterServices(new TenantStorageContext(storage));
        }

        // The same with a context of the test's own (TemplatesTests' tenant made from its template).
        internal static IStorageContext RegisterServices(IStorageContext context)
        {
            ServiceLocator.Current.RegisterType<IServiceHook, AutomationHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, InternalAutomationHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, WebHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, InternalWebHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, ReportHook>();
            ServiceLocator.Current.RegisterType<IServiceHook, EventGridHook>();
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Viewer));
            ServiceLocator.Current.RegisterInstance<IUserService>(new WebUserService());
            // The binders Web API keeps for each action take the context service when they are made: these services get
            // a server of their own.
            Server = new Lazy<HttpServer>(NewServer);
            return context;
        }

        // An item of the given type and origin key, named by its key, set up further before it is stored.
        internal static IItem Item(IStorage storage, string type, string originKey, Action<IItem> setUp = null)
        {
            var item = storage.CreateTransientItem(ItemKind.OBJ);
            item.Type = type;
            item.OriginKey = originKey;
            item.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, originKey);
            setUp?.Invoke(item);
            storage.StoreWithDependencies(item);
            return item;
        }

        // Signs a new user of the storage in, an editor or a viewer (roles add up: an editor is a viewer too), of the
        // given user type, set up further before it is stored.
        internal static IUser SignIn(IStorage storage, IStorageContext context, Role role, string type = null, Action<IUser> setUp = null)
        {
            var user = storage.CreateTransientUser(role + Guid.NewGuid().ToString("N"));
            if (type != null)
            {
                user.Type = type;
            }
            user.EnsureOriginKey();
            user.SetRole(Role.Viewer);
            if (role == Role.Editor)
            {
                user.SetRole(Role.Editor);
            }
            setUp?.Invoke(user);
            storage.StoreWithDependencies(user);
            SignIn(context, user);
            return user;
        }

        // As the authorize services do for a signed-in user: the principal on the request.
        internal static void SignIn(IContext context, IUser user, string url = "http://127.0.0.1/")
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(new StringWriter()))
            {
                User = new EvvitorPrincipal(context, user)
            };
        }

        internal static void Dispose(IStorageContext context, IStorage storage, IDisposable thread)
        {
            HttpContext.Current = null;
            context.Dispose();
            storage.Dispose();
            thread.Dispose();
        }

        // Sends a request under the tenant's _api path (a path from the root: from there), a JSON body if any; the
        // answer's status and text.
        internal static (HttpStatusCode Status, string Body) Send(HttpMethod method, string path, JToken body = null)
        {
            var request = new HttpRequestMessage(method, new Uri(new Uri(API_URL), path));
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }

            using (var response = new HttpMessageInvoker(Server.Value, false).SendAsync(request, default).Result)
            {
                return (response.StatusCode, response.Content?.ReadAsStringAsync().Result);
            }
        }

        // Sends a request under the tenant's _api path (a path from the root: from there) with content of the test's own (a
        // multipart form, a file); the answer.
        internal static HttpResponseMessage Send(HttpMethod method, string path, HttpContent content) =>
            new HttpMessageInvoker(Server.Value, false).SendAsync(new HttpRequestMessage(method, new Uri(new Uri(API_URL), path)) { Content = content }, default).Result;

        // As Send, the answer read as JSON (none for an empty answer).
        internal static (HttpStatusCode Status, JToken Body) SendJson(HttpMethod method, string path, JToken body = null)
        {
            var (status, text) = Send(method, path, body);
            return (status, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
        }
    }
}
