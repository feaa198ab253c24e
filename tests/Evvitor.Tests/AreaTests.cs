using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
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
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evvitor.Tests.MvcTestHost;

namespace Evvitor.Tests
{
    // The BasePlugin area's controllers (diagram editing, dialogs, files, filters, plugin downloads, login), called as
    // the program routes them: the route values of the area's routes, the program's binders, and the tenant's context
    // over a file storage of the test's own (set up as MvcJobTests does).
    public class AreaTests : IDisposable
    {
        // A method with functions that carry a name and a description, permalinks (and the links every method has) ...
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
    <DiagramType Key=""MT_EEPC"" />
  </DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
        <AttributeType Key=""AT_DESC"" />
      </AttributeTypes>
    </ItemType>
    <ItemType Key=""LNK_PERMANENT"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_ID"" />
        <AttributeType Key=""ATX_LINK_HASH"" />
        <AttributeType Key=""ATX_LINK_PROPERTIES"" />
      </AttributeTypes>
    </ItemType>
  </ItemTypes>
</MXML>";

        // ... a facet of functions and processes with a grid, filtered by name (the views are MvcTestHost's) ...
        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Functions"" DefaultView=""Grid"" OrphansView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" FacetViewFilterSet=""Names"" />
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
  </FacetTypes>
  <FacetViewFilterSets>
    <FacetViewFilterSet Key=""Names"">
      <Type Key=""name"" Implementation=""AttributeFilter"">
        <Setting key=""Attribute"" value=""AT_NAME"" />
      </Type>
    </FacetViewFilterSet>
  </FacetViewFilterSets>
</RuleSet>";

        // The API names that the method and the rules are listed by.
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
  <String Key=""ElementType.Process.ApiName"">process</String>
  <String Key=""FacetType.Functions.ApiName"">functions</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
</Strings>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "area-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IStorage _storage;
        private readonly IDisposable _thread;
        private readonly FixedStorageContext _context;
        private readonly string _viewer;
        private readonly string _editor;

        public AreaTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            Directory.CreateDirectory(_folder);
            _storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "functions.symx"), noBackup: true);
            Configure(_storage, METHOD, RULE_SET, STRINGS);
            AddFunctions(_storage);

            // A diagram of the facet's processes.
            var diagram = _storage.CreateTransientDiagram();
            diagram.Type = "MT_EEPC";
            diagram.OriginKey = "sales";
            _storage.StoreWithDependencies(diagram);

            // The file protocol the storage's files are kept in.
            var fileProtocols = new FileProtocols();
            fileProtocols.OrderedSettings.Add(new FileProtocolSetting { Key = "Storage", Implementation = "StorageFileProtocol" });
            _storage.SetObject(fileProtocols);

            // A viewer and an editor.
            _viewer = User(_storage, "viewer", "ATX_ROLE_VIEWER");
            _editor = User(_storage, "editor", "ATX_ROLE_VIEWER", "ATX_ROLE_EDITOR");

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

        // Diagram editing (Add): an editor adds a function from the diagram of the functions' grid, and the answer names
        // the view to update; a diagram the storage does not hold is refused (the shape cannot be added).
        [Fact]
        public void StorageAdd_OnADiagram_InsertsAFunction_MissingDiagramIsRefused()
        {
            var controller = Controller(new StorageController(), "Storage", "Add", new { data = "editor", lcid = "1033", id = "Functions", render = "Grid" }, _editor);

            var added = JObject.Parse(((ContentResult)controller.Add("sales", "Function", "Grid", Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"))).Content);

            Assert.Equal((int)OperationResultType.Success, (int)added["opResult"]["Type"]);
            Assert.Equal("Grid", (string)added["opResult"]["Data"]["Inserts"][0]["view"]);
            Assert.Equal(3, _context.Storage.FindEntities<IItem>().Count(i => i.Type == "OT_FUNC"));

            var missing = JObject.Parse(((ContentResult)controller.Add("no-such-diagram", "Function", "Grid", Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"))).Content);
            Assert.Equal((int)OperationResultType.Error, (int)missing["opResult"]["Type"]);
            Assert.Equal(Evvitor.Base.Resources.OpResult_ShapeCannotBeAdded, (string)missing["opResult"]["Message"]);
        }

        // The diagram editor's candidates: a selected element that is no diagram (a function) gets none.
        [Fact]
        public void StorageGetCandidates_OfAnElementThatIsNoDiagram_AreNone()
        {
            var controller = Controller(new StorageController(), "Storage", "GetCandidates", new { data = "editor", lcid = "1033", id = "Functions", render = "Grid" }, _editor, new NameValueCollection { ["contextKey"] = "order" });

            var json = JObject.Parse(((ContentResult)controller.GetCandidates("order", "Grid", new DiagramEditorCandidates.PlaneInformation(), Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"))).Content);

            Assert.Equal((int)OperationResultType.NoChanges, (int)json["opResult"]["Type"]);
            Assert.Empty(json["data"]);
        }

        // The copy-link dialog: a permalink made for a function of the facet view; an element the storage does not hold
        // gets none.
        [Fact]
        public void CreatePermaLink_ForAFunction_IsMade_UnknownElementIsAnError()
        {
            var controller = Controller(new DialogsController(), "Dialogs", "CreatePermaLink", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, query: new NameValueCollection { ["contextKey"] = "order" });

            var json = JObject.Parse(((ContentResult)controller.CreatePermaLink(Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"))).Content);

            Assert.Equal((int)OperationResultType.Success, (int)json["opResult"]["Type"]);
            var url = (string)json["opResult"]["Data"];
            Assert.NotNull(_context.Storage.GetPermaLink(url.Substring(url.LastIndexOf('/') + 1)));

            var unknown = Controller(new DialogsController(), "Dialogs", "CreatePermaLink", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" }, query: new NameValueCollection { ["contextKey"] = "no-such-element" });
            var error = JObject.Parse(((ContentResult)unknown.CreatePermaLink(Bind<FacetViewSelection>(unknown, new FacetViewSelectionBinder(), "selection"))).Content);
            Assert.Equal((int)OperationResultType.Error, (int)error["opResult"]["Type"]);
        }

        // Files (route .../BasePlugin/File/GetFile/{locator}.{protocol}.html): a file of the storage's file protocol is
        // served as stored; a locator the protocol does not know is an error.
        [Fact]
        public void GetFile_ServesAStoredFile_MissingFileIsAnError()
        {
            Assert.True(_context.FileProtocols.TryGetProtocol("Storage", out IFileProtocol protocol));
            var file = protocol.Add("orders.txt", "text/plain", System.Text.Encoding.UTF8.GetBytes("order list"));
            var controller = Controller(new FileController(), "File", "GetFile", new { data = "viewer", lcid = "1033", id = file.Key, render = "Storage" });

            var result = (FileContentResult)controller.GetFile(file.Key, "Storage", null, _context);

            Assert.Equal("order list", System.Text.Encoding.UTF8.GetString(result.FileContents));

            var missing = JObject.Parse(((ContentResult)controller.GetFile("no-such-file", "Storage", null, _context)).Content);
            Assert.Equal((int)OperationResultType.Error, (int)missing["opResult"]["Type"]);
        }

        // View filters: the name filter of the grid offers the names that hold the text typed; a filter the facet view
        // does not have gives no candidates.
        [Fact]
        public void FilterCandidates_AreTheNamesHoldingTheText_UnknownFilterIsRefused()
        {
            var controller = Controller(new FilterController(), "Filter", "GetCandidates", new { data = "viewer", lcid = "1033", id = "Functions", render = "Grid" });
            var selection = Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection");

            var result = JObject.Parse(((ContentResult)controller.GetCandidates(selection, "name", "order")).Content);

            Assert.Equal(new[] { "Check order" }, result["data"]["Candidates"].Select(c => (string)c["Key"]));

            var unknown = JObject.Parse(((ContentResult)controller.GetCandidates(selection, "no-such-filter", "order")).Content);
            Assert.Equal((int)OperationResultType.Error, (int)unknown["opResult"]["Type"]);
        }

        // Plugin downloads: a file a plugin run left in its downloads folder is served under its name; a folder outside
        // the downloads folder is not found. The run's files are listed, one without an extension too.
        [Fact]
        public void PluginDownload_ServesTheRunsFile_FolderOutsideDownloadsIsNotFound()
        {
            var run = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(_folder, "downloads", run));
            File.WriteAllText(Path.Combine(_folder, "downloads", run, "report.txt"), "report");
            File.WriteAllText(Path.Combine(_folder, "downloads", run, "README"), "readme");
            var controller = Controller(new PluginController(), "Plugin", "Download", new { data = "viewer", lcid = "1033" });

            var result = (FilePathResult)controller.Download(run, "report", "txt");

            Assert.Equal(Path.Combine(_folder, "downloads", run, "report.txt"), result.FileName);
            Assert.IsType<HttpNotFoundResult>(controller.Downloads("../..", "plugin"));

            var listed = (PluginDownloadModel)((ViewResult)controller.Downloads(run, "plugin")).Model;
            Assert.Equal(new[] { "README", "report.txt" }, listed.DownloadItems.Select(i => i.Item1).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(Path.Combine(_folder, "downloads", run, "README"), ((FilePathResult)controller.Download(run, "README", "")).FileName);
        }

        // The dialogs' list of a run's output: the files of a folder inside the downloads folder are listed with their
        // addresses; another folder of the application (its data) is not found.
        [Fact]
        public void DialogsDownloads_ListsARunsFiles_AnotherFolderIsNotFound()
        {
            var run = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(_folder, "downloads", run));
            File.WriteAllText(Path.Combine(_folder, "downloads", run, "report.txt"), "report");
            Directory.CreateDirectory(Path.Combine(_folder, "App_Data"));
            File.WriteAllText(Path.Combine(_folder, "App_Data", "settings.xml"), "<settings />");
            var controller = Controller(new DialogsController(), "Dialogs", "Downloads", new { data = "viewer", lcid = "1033" });

            var listed = (System.Collections.Generic.List<Tuple<string, string>>)((PartialViewResult)controller.Downloads("downloads/" + run)).Model;

            Assert.Equal(new[] { Tuple.Create("report.txt", "http://127.0.0.1/downloads/" + run + "/report.txt") }, listed);
            Assert.IsType<HttpNotFoundResult>(controller.Downloads("App_Data"));
        }

        // The login page returns to a local address it is given; an address of another host falls back to the tenant's
        // start page.
        [Fact]
        public void Login_ReturnsToALocalAddress_AnotherHostIsRefused()
        {
            var controller = Controller(new StorageSecurityController(), "StorageSecurity", "Login", new { data = "viewer", lcid = "1033" });

            controller.Login("/tests/tenant/viewer/1033/BasePlugin/Facet/Index/Functions.html");
            Assert.Equal("/tests/tenant/viewer/1033/BasePlugin/Facet/Index/Functions.html", (string)controller.ViewBag.RedirectUrl);

            controller.Login("http://elsewhere.example/tests/tenant/");
            Assert.Equal("/tests/tenant/viewer/1033", (string)controller.ViewBag.RedirectUrl);
        }

        // The static export's selection (route BasePlugin/Export/ExpandSelection, which names no tenant, so the web
        // application of the request is the system administration's): without a valid storage context it is refused.
        [Fact]
        public void ExpandSelection_WithoutAValidStorageContext_IsRefused()
        {
            var controller = Controller(new ExportController(), "Export", "ExpandSelection", new { });

            var refused = Assert.Throws<System.Web.Http.HttpResponseException>(() => controller.ExpandSelection());

            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, refused.Response.StatusCode);
        }

        // Saving in the property grid: an attribute that forces a refresh answers with the values of every group, not
        // only of the group it was saved from.
        [Fact]
        public void SaveAttributeValue_OfAForceRefreshAttribute_AnswersEveryGroup()
        {
            _storage.SetObject((Views)new DotNetFrameworkXmlSerializer().Deserialize(@"<Views xmlns=""http://schemas.vendor.example/configuration/v3"">
  <ViewDefinitions>
    <ViewDefinition Key=""Grid"">
      <ContentDefinitions>
        <ContentDefinition Key=""Functions"">
          <Groups>
            <Group Key=""Name"">
              <Attribute Key=""AT_NAME"" ForceRefresh=""true"" />
            </Group>
            <Group Key=""Description"">
              <Attribute Key=""AT_DESC"" />
            </Group>
          </Groups>
        </ContentDefinition>
      </ContentDefinitions>
    </ViewDefinition>
  </ViewDefinitions>
</Views>", typeof(Views)));
            _context.Compile();
            var order = _storage.LoadByOriginKey<IItem>("order");
            order.SetAttributeValue("AT_DESC", CultureInfo.InvariantCulture, "Checks the order");
            _storage.StoreWithDependencies(order);
            var controller = Controller(new DetailsController(), "Details", "SaveAttributeValue", new { data = "editor", lcid = "1033", id = "Functions", render = "Grid" }, _editor, new NameValueCollection { ["contextKey"] = "order" });

            var saved = JObject.Parse(((ContentResult)controller.SaveAttributeValue(Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"), "Name", "AT_NAME", "Check orders", "Check order", null)).Content);

            Assert.Equal((int)OperationResultType.Success, (int)saved["opResult"]["Type"]);
            Assert.Equal("Check orders", (string)saved["data"]["AT_NAME"]);
            Assert.Equal("Checks the order", (string)saved["data"]["AT_DESC"]);
        }

        // A request of the signed-in user (the viewer unless given) on the route values given, whose server maps
        // paths into the test's folder.
        private T Controller<T>(T controller, string name, string action, object values, string user = null, NameValueCollection query = null)
            where T : Controller
        {
            return MvcTestHost.Controller(controller, _context, user ?? _viewer, name, action, values, query, _folder);
        }
    }
}
