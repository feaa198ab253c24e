using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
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
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The setup the MVC tests (MvcJobTests, AreaTests, PagesTests, XlsTests, AreaRoutesTests, DiagramRenderTests,
    // PermissionsRestTests) share: a file storage configured with a method of functions, a facet with a grid and its API
    // names; users; the tenant's context and the signed-in user in the service locator; a request on a BasePlugin route
    // over a fake HTTP context; the program's route table and MVC's action invoker.
    internal static class MvcTestHost
    {
        // A method with functions that carry a name and a description (and the links every method has) ...
        internal const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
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
        internal const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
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
        internal const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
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
        internal const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_DESC.ApiName"">description</String>
  <String Key=""AttributeType.AT_LINKS.ApiName"">links</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""FacetType.Functions.ApiName"">functions</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
</Strings>";

        // The method, rule set, views and strings (the ones above unless given) set on the storage.
        internal static void Configure(IStorage storage, string method = METHOD, string ruleSet = RULE_SET, string strings = STRINGS)
        {
            var serializer = new DotNetFrameworkXmlSerializer();
            storage.SetObject<IMethod>((Method)serializer.Deserialize(method, typeof(Method)));
            storage.SetObject((RuleSet)serializer.Deserialize(ruleSet, typeof(RuleSet)));
            storage.SetObject((Views)serializer.Deserialize(VIEWS, typeof(Views)));
            storage.SetObject(CultureInfo.InvariantCulture.TwoLetterISOLanguageName, (Strings)serializer.Deserialize(strings, typeof(Strings)));
        }

        // Two functions, "order" and "ship".
        internal static void AddFunctions(IStorage storage)
        {
            foreach (var (key, name) in new[] { ("order", "Check order"), ("ship", "Ship goods") })
            {
                var item = storage.CreateTransientItem(ItemKind.OBJ);
                item.Type = "OT_FUNC";
                item.OriginKey = key;
                item.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, name);
                storage.StoreWithDependencies(item);
            }
        }

        internal static string User(IStorage storage, string name, params string[] roles)
        {
            var user = storage.CreateTransientUser(name);
            user.EnsureOriginKey();
            foreach (var role in roles)
            {
                user.SetAttributeValue(role, CultureInfo.InvariantCulture, true);
            }
            storage.StoreWithDependencies(user);
            return user.OriginKey;
        }

        // The tenant's storage context, as FixedCollectionContext.GetStorageContext builds it, is the one the context
        // service hands the binders and the signed-in principal.
        internal static FixedStorageContext Context(IStorage storage)
        {
            // As ServicesConfig registers it: compiling a context initializes the data sources of its facet views.
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            var context = new FixedStorageContext(null, StorageMetaData.Empty, storage);
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Viewer));
            return context;
        }

        // The user of the given origin key as the user service's current user.
        internal static void SignIn(FixedStorageContext context, string originKey)
        {
            var user = context.Storage.LoadByOriginKey<IUser>(originKey);
            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user));
        }

        // The storage as the system administration application's (WebApplication.Current without a tenant's): made from
        // its configuration template (its file holds only the configuration's hash, unchanged), with its data culture.
        // Returns what puts the application's context back.
        internal static Action UseAsSystemAdministration(IStorage storage, string folder)
        {
            storage.SetObject(new EvvitorConfigurationTemplate { Id = "tests", Name = "Tests", Filename = TestHost.WriteTemplateHash(Path.Combine(folder, "configuration.symx"), "configured") });
            storage.SetObject("SHA1Hash", "configured");
            var culture = storage.CreateTransientItem(ItemKind.OBJ);
            culture.Type = "OTX_CONFIG_CULTURE";
            culture.SetAttributeValue("ATX_LCID", CultureInfo.InvariantCulture, 1033);
            culture.SetAttributeValue("ATX_CULTURE_IS_DEFAULT", CultureInfo.InvariantCulture, true);
            storage.StoreWithDependencies(culture);

            var restore = TestHost.KeepSysAdminContext();
            ((SysAdminContext)WebApplication.SysAdminApplication.StorageContext).SetStorage(storage);
            return restore;
        }

        // A request of the given user on the route values given; the BasePlugin pages' routes
        // ({storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/...) carry the role as "data".
        internal static T Controller<T>(T controller, IContext context, string user, string name, string action, object values, NameValueCollection query, string folder)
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
            var http = new FakeHttpContext(new EvvitorPrincipal(context, context.Storage.LoadByOriginKey<IUser>(user)), query ?? new NameValueCollection(), folder);
            controller.ControllerContext = new ControllerContext(http, routeData, controller);
            controller.Url = new UrlHelper(controller.ControllerContext.RequestContext);
            return controller;
        }

        // The program's route table in its order: the _api routes, the BasePlugin area's (as PluginBase.Install
        // registers them for the plugin), the pages'.
        internal static RouteCollection Routes()
        {
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutesBeforePlugins(routes);
            new BasePluginAreaRegistration().RegisterArea(new AreaRegistrationContext("BasePlugin", routes));
            RouteConfig.RegisterRoutesAfterPlugins(routes);
            return routes;
        }

        // A request of the given user on the route values the program's table gave.
        internal static T Routed<T>(T controller, IContext context, string user, RouteData routed, NameValueCollection query = null, string folder = null)
            where T : Controller
        {
            Controller(controller, context, user, (string)routed.Values["controller"], (string)routed.Values["action"], null, query, folder);
            foreach (var value in routed.Values)
            {
                controller.RouteData.Values[value.Key] = value.Value;
            }
            return controller;
        }

        // Runs the action through MVC's action invoker (with the controller's filters and binders); its result is kept, not executed.
        internal static ActionResult Invoke(Controller controller, string action)
        {
            var invoker = new ResultInvoker();
            controller.ActionInvoker = invoker;
            // Request validation (the web host's, on HttpContext.ApplicationInstance) has no host here.
            controller.ValidateRequest = false;
            Assert.True(invoker.InvokeAction(controller.ControllerContext, action), action + " not found");
            return invoker.Result;
        }

        internal static T Bind<T>(Controller controller, IModelBinder binder, string name)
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

        private sealed class ResultInvoker : ControllerActionInvoker
        {
            public ActionResult Result { get; private set; }

            protected override void InvokeActionResult(ControllerContext controllerContext, ActionResult actionResult)
            {
                Result = actionResult;
            }

            protected override ResultExecutedContext InvokeActionResultWithFilters(ControllerContext controllerContext, IList<IResultFilter> filters, ActionResult actionResult)
            {
                Result = actionResult;
                return new ResultExecutedContext(controllerContext, actionResult, false, null);
            }
        }

        // A request on a path, for routing and for the answers that redirect.
        internal sealed class RoutingContext : HttpContextBase
        {
            public RoutingContext(string path)
            {
                Request = new RoutingRequest(path);
            }

            public override HttpRequestBase Request { get; }
            public override HttpResponseBase Response { get; } = new RedirectResponse();
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
            public override object GetService(Type serviceType) => null;
        }

        private sealed class RoutingRequest : HttpRequestBase
        {
            public RoutingRequest(string path)
            {
                AppRelativeCurrentExecutionFilePath = path;
            }

            public override string AppRelativeCurrentExecutionFilePath { get; }
            public override string PathInfo => "";
            public override string ApplicationPath => "/";
        }

        private sealed class RedirectResponse : HttpResponseBase
        {
            public override string RedirectLocation { get; set; }
            public override string ApplyAppPathModifier(string virtualPath) => virtualPath;
            public override void Redirect(string url, bool endResponse) => RedirectLocation = url;
        }

        // The request's values as request validation's bypass reads them.
        internal sealed class Values : UnvalidatedRequestValuesBase
        {
            private readonly HttpRequestBase _request;

            public Values(HttpRequestBase request)
            {
                _request = request;
            }

            public override NameValueCollection QueryString => _request.QueryString;
            public override NameValueCollection Form => _request.Form;
            public override NameValueCollection Headers => _request.Headers;
            public override HttpFileCollectionBase Files => _request.Files;
            public override HttpCookieCollection Cookies => _request.Cookies;
            public override string this[string key] => _request[key];
        }

        internal sealed class NoFiles : HttpFileCollectionBase
        {
            public override int Count => 0;
        }

        // The JSON answer as the program writes it (with its serializer settings).
        internal static JToken Json(JsonNetResult result)
        {
            return JToken.FromObject(result.Data, Newtonsoft.Json.JsonSerializer.Create(result.SerializerSettings));
        }

        internal sealed class NoView : IView
        {
            public void Render(ViewContext viewContext, TextWriter writer)
            {
            }
        }

        internal sealed class FakeHttpContext : HttpContextBase
        {
            private readonly HttpRequestBase _request;
            private readonly FakeResponse _response = new FakeResponse();

            // Without a folder there is no server and no session (MvcJobTests' requests have neither).
            public FakeHttpContext(IPrincipal user, NameValueCollection query, string folder)
                : this(user, new FakeRequest(query), folder)
            {
            }

            // A request of the test's own (WebApplicationTests' carry a method and a body).
            public FakeHttpContext(IPrincipal user, HttpRequestBase request, string folder)
            {
                User = user;
                Server = folder == null ? null : new FakeServer(folder);
                Session = folder == null ? null : new FakeSession();
                _request = request;
            }

            public override IPrincipal User { get; set; }
            public override HttpRequestBase Request => _request;
            public override HttpResponseBase Response => _response;
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
            public override HttpSessionStateBase Session { get; }
            public override HttpServerUtilityBase Server { get; }
            public override object GetService(Type serviceType) => null;
        }

        // The application's folder is the test's own folder.
        internal sealed class FakeServer : HttpServerUtilityBase
        {
            private readonly string _folder;

            public FakeServer(string folder)
            {
                _folder = folder;
            }

            public override string MapPath(string path) => Path.Combine(_folder, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
        }

        internal sealed class FakeSession : HttpSessionStateBase
        {
            private readonly System.Collections.Hashtable _values = new System.Collections.Hashtable();

            public override object this[string name] { get => _values[name]; set => _values[name] = value; }
        }

        internal sealed class FakeRequest : HttpRequestBase
        {
            public FakeRequest(NameValueCollection query)
            {
                QueryString = query;
            }

            public override NameValueCollection QueryString { get; }
            public override string this[string key] => QueryString[key] ?? Form[key];
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override NameValueCollection Form { get; } = new NameValueCollection();
            public override NameValueCollection ServerVariables { get; } = new NameValueCollection();
            public override HttpCookieCollection Cookies { get; } = new HttpCookieCollection();
            public override Stream InputStream { get; } = new MemoryStream();
            public override string HttpMethod => "GET";
            public override string ApplicationPath => "/";
            public override Uri Url { get; } = new Uri("http://127.0.0.1/tests/tenant/viewer/1033/BasePlugin/StorageSecurity/Login");
        }

        internal sealed class FakeResponse : HttpResponseBase
        {
            public override CancellationToken ClientDisconnectedToken => CancellationToken.None;
            public override int StatusCode { get; set; } = 200;
            public override bool TrySkipIisCustomErrors { get; set; }
            public override string ApplyAppPathModifier(string virtualPath) => virtualPath;
            public override void AppendHeader(string name, string value) => Headers.Add(name, value);
            public override NameValueCollection Headers { get; } = new NameValueCollection();
        }
    }
}
