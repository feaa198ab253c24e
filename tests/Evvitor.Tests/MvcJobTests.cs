using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web.Binders;
using Evvitor.Web.Controllers;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Models.Menu;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evvitor.Tests.MvcTestHost;

namespace Evvitor.Tests
{
    // The MVC jobs, called as the program routes them: the route values the routes set, the program's binders, and the
    // tenant's context over a file storage of the test's own, handed to the binders and the signed-in principal by
    // the context service.
    public class MvcJobTests : IDisposable
    {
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
            Configure(_storage);
            _storage.SetObject((Navigation)new DotNetFrameworkXmlSerializer().Deserialize(NAVIGATION, typeof(Navigation)));
            AddFunctions(_storage);

            // A viewer, and a user whom no role was given.
            _viewer = User(_storage, "viewer", "ATX_ROLE_VIEWER");
            _noRole = User(_storage, "guest");

            _thread = ThreadManager.CreateCurrentThreadContext();
            _context = MvcTestHost.Context(_storage);
            SignIn(_context, _viewer);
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

        // A viewer edits no cell of a grid, nor one of a column of related elements.
        [Fact]
        public void FacetColumns_ViewerEditsNoRelatedColumn()
        {
            Configure(_storage, METHOD.Replace(@"Key=""AT_DESC"" DataType=""SingleLineText""", @"Key=""AT_DESC"" DataType=""Related"""));
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = MvcTestHost.Context(_storage))
            {
                var controller = MvcTestHost.Controller(new FacetController(), context, _viewer, "Facet", "Data", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, null, null);

                var related = controller.GetColumns(Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection")).Single(c => (string)c.name == "AT_DESC");

                Assert.Equal("related", (string)related.type);
                Assert.False((bool)related.enableCellEdit);
            }
        }

        // The dialog of a column of related elements in a related view gets the column's title as JSON in a single-quoted
        // attribute: a title with an apostrophe and quotes reaches it whole.
        [Fact]
        public void FacetColumns_RelatedColumnsDialog_GetsItsTitleWhole()
        {
            Configure(_storage, METHOD.Replace(@"Key=""AT_DESC"" DataType=""SingleLineText""", @"Key=""AT_DESC"" DataType=""Related"""),
                RULE_SET.Replace(@"Type=""Grid""", @"Type=""Related"""),
                STRINGS.Replace("</Strings>", @"<String Key=""AttributeType.AT_DESC"">Owner's &quot;unit&quot;</String></Strings>"));
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = MvcTestHost.Context(_storage))
            {
                var controller = MvcTestHost.Controller(new FacetController(), context, _viewer, "Facet", "Data", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, null, null);

                var related = controller.GetColumns(Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection")).Single(c => (string)c.name == "AT_DESC");
                var information = Regex.Match((string)related.editableCellTemplate, "data-pz-dialog-information='([^']*)'").Groups[1].Value;

                Assert.Equal("Owner's \"unit\"", (string)JObject.Parse(information)["title"]);
            }
        }

        // Moving an element of a grid changes the order, so a GET request (a link or an image of another page) does not
        // reach the move.
        [Fact]
        public void FacetMove_IsNotReachedByAGetRequest()
        {
            var controller = Controller(new FacetController(), "Facet", "Move", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, query: new NameValueCollection { ["contextKey"] = "order", ["moveAction"] = "Down" });

            Assert.False(new ControllerActionInvoker().InvokeAction(controller.ControllerContext, "Move"));
        }

        // A JSON answer whose data holds a date that no attribute of a view formats (here there is no view) gives that
        // date as null and goes on with the next property.
        [Fact]
        public void JsonAnswer_DateWithoutAttribute_IsNull()
        {
            var json = JObject.Parse(WebTypeDescriptorHelpers.SerializeToJson(new OperationResult(), new { changed = new DateTime(2024, 3, 5), name = "order" }).Content);

            Assert.Equal(JTokenType.Null, json["data"]["changed"].Type);
            Assert.Equal("order", (string)json["data"]["name"]);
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
            var json = Json(result);

            Assert.Equal(2, (int)json["count"]);
            Assert.Equal(new[] { "Check order", "Ship goods" }, json["items"].Select(e => (string)e["attributes"]["name"].First.First).OrderBy(n => n));

            var refused = Controller(new RestController(), "Rest", "Elements", new { methodType = "viewer", facetName = "no-such-facet", facetViewKey = "grid" });
            var error = refused.Elements(Bind<RestParameters>(refused, new RestParametersBinder(), "parameters"));
            var errors = Json(error);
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

        // A request of the signed-in user (the viewer unless given) on the route values given.
        private T Controller<T>(T controller, string name, string action, object values, string user = null, NameValueCollection query = null)
            where T : Controller
        {
            return MvcTestHost.Controller(controller, _context, user ?? _viewer, name, action, values, query, null);
        }
    }
}
