using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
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
using Evvitor.Web.PluginManagement;
using Evvitor.Web.Binders;
using Evvitor.Web.Controllers;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    // The configuration templates that ship in App_Data (_systemAdministration, _storageCollection and
    // "Evvitor Web Standard (BPMN)"), found by name and applied by the program's storage selection for databases as it
    // makes the system administration storage, a collection and a tenant (here over memory storages).
    public class TemplatesTests : IDisposable
    {
        // A shop's process (a collaboration's participant, as modelers and the program's exporter write it): Order
        // received -> Check order -> Order done, drawn.
        private const string ORDER = @"<?xml version=""1.0"" encoding=""utf-8""?>
<definitions xmlns=""http://www.omg.org/spec/BPMN/20100524/MODEL"" xmlns:bpmndi=""http://www.omg.org/spec/BPMN/20100524/DI"" xmlns:dc=""http://www.omg.org/spec/DD/20100524/DC"" targetNamespace="""">
  <collaboration id=""Collaboration_1"" name=""Orders""><participant id=""Participant_1"" name=""Shop"" processRef=""Process_1"" /></collaboration>
  <process id=""Process_1"" name=""Order"">
    <startEvent id=""StartEvent_1"" name=""Order received"" />
    <task id=""Task_1"" name=""Check order"" />
    <endEvent id=""EndEvent_1"" name=""Order done"" />
    <sequenceFlow id=""Flow_1"" sourceRef=""StartEvent_1"" targetRef=""Task_1"" />
    <sequenceFlow id=""Flow_2"" sourceRef=""Task_1"" targetRef=""EndEvent_1"" />
  </process>
  <bpmndi:BPMNDiagram id=""Diagram_1"">
    <bpmndi:BPMNPlane id=""Plane_1"" bpmnElement=""Process_1"">
      <bpmndi:BPMNShape id=""Shape_1"" bpmnElement=""StartEvent_1""><dc:Bounds x=""0"" y=""100"" width=""36"" height=""36"" /></bpmndi:BPMNShape>
      <bpmndi:BPMNShape id=""Shape_2"" bpmnElement=""Task_1""><dc:Bounds x=""100"" y=""88"" width=""100"" height=""60"" /></bpmndi:BPMNShape>
      <bpmndi:BPMNShape id=""Shape_3"" bpmnElement=""EndEvent_1""><dc:Bounds x=""260"" y=""100"" width=""36"" height=""36"" /></bpmndi:BPMNShape>
    </bpmndi:BPMNPlane>
  </bpmndi:BPMNDiagram>
</definitions>";

        // A warehouse's delivery (a collaboration's participant) with every kind of element a modeller draws beyond
        // events, tasks and a plain choice: a decision with named flows, a parallel split and join, an inclusive
        // gateway with a named flow, an intermediate catch event, a timer on a task's boundary, a data object a task
        // writes, a call activity, a task with a named flow and two more starts (a repeat order goes straight to the
        // split, a cancelled order straight to its end).
        private const string DELIVERY = @"<?xml version=""1.0"" encoding=""utf-8""?>
<definitions xmlns=""http://www.omg.org/spec/BPMN/20100524/MODEL"" targetNamespace="""">
  <collaboration id=""Collaboration_1"" name=""Deliveries""><participant id=""Participant_1"" name=""Warehouse"" processRef=""Process_1"" /></collaboration>
  <process id=""Process_1"" name=""Delivery"">
    <startEvent id=""Start"" name=""Order received"" />
    <startEvent id=""Repeat"" name=""Repeat order"" />
    <startEvent id=""Cancelled"" name=""Order cancelled""><messageEventDefinition /></startEvent>
    <exclusiveGateway id=""Valid"" name=""Order valid?"" />
    <endEvent id=""Rejected"" name=""Order rejected"" />
    <parallelGateway id=""Split"" name=""Prepare"" />
    <task id=""Pack"" name=""Pack goods"" />
    <boundaryEvent id=""Late"" name=""Two days"" attachedToRef=""Pack""><timerEventDefinition /></boundaryEvent>
    <task id=""Bill"" name=""Write invoice""><dataOutputAssociation id=""Written""><targetRef>InvoiceRef</targetRef></dataOutputAssociation></task>
    <dataObject id=""InvoiceData"" />
    <dataObjectReference id=""InvoiceRef"" name=""Invoice"" dataObjectRef=""InvoiceData"" />
    <parallelGateway id=""Join"" name=""Prepared"" />
    <intermediateCatchEvent id=""Pickup"" name=""Courier arrived""><messageEventDefinition /></intermediateCatchEvent>
    <task id=""Hand"" name=""Hand over goods"" />
    <inclusiveGateway id=""Notify"" name=""Notify whom?"" />
    <callActivity id=""Ship"" name=""Ship goods"" calledElement=""Shipping"" />
    <endEvent id=""Done"" name=""Order delivered"" />
    <sequenceFlow id=""F1"" sourceRef=""Start"" targetRef=""Valid"" />
    <sequenceFlow id=""F2"" name=""no"" sourceRef=""Valid"" targetRef=""Rejected"" />
    <sequenceFlow id=""F3"" name=""yes"" sourceRef=""Valid"" targetRef=""Split"" />
    <sequenceFlow id=""F4"" sourceRef=""Split"" targetRef=""Pack"" />
    <sequenceFlow id=""F5"" sourceRef=""Split"" targetRef=""Bill"" />
    <sequenceFlow id=""F6"" sourceRef=""Late"" targetRef=""Rejected"" />
    <sequenceFlow id=""F7"" sourceRef=""Pack"" targetRef=""Join"" />
    <sequenceFlow id=""F8"" sourceRef=""Bill"" targetRef=""Join"" />
    <sequenceFlow id=""F9"" sourceRef=""Join"" targetRef=""Pickup"" />
    <sequenceFlow id=""F10"" sourceRef=""Pickup"" targetRef=""Hand"" />
    <sequenceFlow id=""F11"" sourceRef=""Notify"" targetRef=""Ship"" />
    <sequenceFlow id=""F12"" name=""nobody"" sourceRef=""Notify"" targetRef=""Done"" />
    <sequenceFlow id=""F13"" sourceRef=""Ship"" targetRef=""Done"" />
    <sequenceFlow id=""F14"" name=""handed over"" sourceRef=""Hand"" targetRef=""Notify"" />
    <sequenceFlow id=""F15"" sourceRef=""Repeat"" targetRef=""Split"" />
    <sequenceFlow id=""F16"" sourceRef=""Cancelled"" targetRef=""Rejected"" />
  </process>
</definitions>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "templates-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _collection = "c" + Guid.NewGuid().ToString("N");
        private readonly TemplateStorageSelection _selection = new TemplateStorageSelection();
        private readonly IDisposable _thread;
        private readonly Action _restoreSysAdmin;

        public TemplatesTests()
        {
            Directory.CreateDirectory(_folder);
            _thread = ThreadManager.CreateCurrentThreadContext();
            RegisterStartServices(_selection);
            _restoreSysAdmin = TestHost.KeepSysAdminContext();
        }

        // The plugins and services as ServicesConfig and the base plugin register them at start, with the selection
        // service that makes the storages.
        internal static void RegisterStartServices(TemplateStorageSelection selection)
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            WebPluginManager.RegisterFrameworkPlugins();
            ServiceLocator.Current.RegisterInstance<IStorageSelectionService>(selection);
            ServiceLocator.Current.RegisterInstance<IContextService>(WebApplication.ContextService);
            ServiceLocator.Current.RegisterType<IContextCompilation, GenerateAutoElementTypesContextCompilation>();
            ServiceLocator.Current.RegisterType<ISpellCheckService, SpellCheckService>();
        }

        public void Dispose()
        {
            _restoreSysAdmin();
            HttpContext.Current = null;
            StorageCollectionMetaData.TryRemove(_collection, out _);
            _thread.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // Each template, applied to a new storage by the selection service, compiles its context: the system
        // administration's collections, the collection's storages and templates, the tenant's processes, each with its
        // template's name and English as the data culture. The tenant names no template of its own: the default one that
        // a new storage is connected to (as StoragesV1.Create connects it) names the standard template's file.
        [Fact]
        public void EachTemplate_AppliedToANewStorage_CompilesItsContext()
        {
            var tenant = Tenant();

            Assert.Equal(new[] { "Evvitor Web Standard (BPMN)", "_storageCollection", "_systemAdministration" },
                ExternalServices.GetEvvitorConfigurationTemplates().Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal));
            foreach (var (context, template, facet) in new (IContext, string, string)[]
                {
                    (WebApplication.SysAdminApplication.StorageContext, "_systemAdministration", "StorageCollections"),
                    (tenant.BaseContext, "_storageCollection", "StorageTemplates"),
                    (tenant, "Evvitor Web Standard (BPMN)", "Processes"),
                })
            {
                Assert.True(context.IsValid, template);
                Assert.Equal(template, context.TemplateName);
                Assert.True(context.Rules.Facets.ContainsKey(facet), template);
                Assert.Equal(1033, context.DefaultDataCulture.LCID);
            }
        }

        // The tenant made from the standard template takes a BPMN file (its events, task and flows as the importer maps
        // them), and the facet application's data of its processes lists the imported process and its elements.
        [Fact]
        public void StandardTenant_TakesABpmnImport_ListedInItsProcessesFacet()
        {
            var context = Tenant();

            var diagram = Import(context, _folder);

            Assert.Equal(new[] { "OTX_EV_END", "OTX_EV_START", "OT_FUNC" }, diagram.GetShapes().Where(s => s.Item.Kind != ItemKind.CXN).Select(s => s.Item.Type).OrderBy(t => t, StringComparer.Ordinal));
            var viewer = Viewer(context);
            var controller = MvcTestHost.Controller(new FacetController(), context, viewer, "Facet", "Data", new { data = "viewer", lcid = "1033", id = "Processes", render = "Grid" }, null, null);
            var json = JObject.Parse(((ContentResult)controller.Data(MvcTestHost.Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"), null, null, null, null)).Content);

            // The process (named by the importer after the file and the collaboration) and its elements.
            Assert.Equal(new[] { "Check order", "Order done", "Order received", "order: Orders" }, json["data"]["list"].Select(e => (string)e["AT_NAME"]).OrderBy(n => n, StringComparer.Ordinal));
        }

        // The configuration of the processes' area that its page loads (each view with the hierarchy relations between
        // the area's element types) is served when a relation names a primary type that no element type of the area has,
        // here the web hooks of another area: that side of the relation is left empty.
        [Fact]
        public void StandardTenant_FacetConfiguration_RelationToATypeOfAnotherArea_IsServed()
        {
            var context = Tenant();
            var viewer = Viewer(context);
            context.Rules.Facets["Processes"].Type.OrderedHierarchicalElementRelationTypes.Add(new HierarchicalElementRelationType { ParentPrimaryType = "MTX_SUB_PROCESS", ChildPrimaryType = "OTX_WEB_HOOK" });
            var controller = MvcTestHost.Controller(new FacetController(), context, viewer, "Facet", "Configuration", new { data = "viewer", lcid = "1033", id = "Processes", render = "Grid" }, null, null);
            // The data culture the program's culture service gives: English.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            try
            {
                var json = JObject.Parse(((ContentResult)controller.Configuration(MvcTestHost.Bind<ContextToken>(controller, new ContextTokenBinder(), "token"))).Content);

                var relation = json["data"]["FacetViews"].Single(v => (string)v["k"] == "Grid")["t"]["hierarchicalElementRelationTypes"].Single();
                Assert.Equal("SubProcessDiagram", (string)relation["Parent"]);
                Assert.Null(relation["Child"]);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // The data API on the standard tenant with no view named takes the view the template gives each facet as "full": a
        // process created through it is listed in the processes facet and read by its id, and an administrator deletes it.
        [Fact]
        public void StandardTenant_DataApiWithoutAView_ListsReadsAndDeletesAProcess()
        {
            var context = Tenant();
            ApiTestHost.RegisterServices(context);
            ApiTestHost.SignIn(context.Storage, context, Role.Editor);
            var api = $"/{_collection}/alpha/_api/";
            var name = new { key = "name", values = new[] { new { lcid = 1033, value = "Invoices" } } };
            var process = new { properties = new { facetName = "processes", type = "process" }, attributes = new[] { name } };

            var id = (string)PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Post, api + "v1/data/elements", JObject.FromObject(process)))["id"];

            Assert.Contains(id, PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Get, api + "v1/data/elements?facet=processes"))["values"].Select(e => (string)e["id"]));
            Assert.Equal("Invoices", (string)PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Get, api + "v1/data/elements/" + id)).SelectToken("attributes[?(@.key == 'name')].values[0].value"));
            ApiTestHost.SignIn(context.Storage, context, Role.Editor, setUp: u => u.SetRole(Role.Administrator));
            Assert.Equal(HttpStatusCode.NoContent, ApiTestHost.Send(HttpMethod.Delete, api + "v2/data/elements/" + id).Status);
        }

        // The imported process drawn through the REST route (RestController.Render) in the layout "main" that the template
        // ships, its shapes placed and its flows' points set as a user draws them in the editor (the importer reads no
        // positions): the SVG draws each node's symbol (a circle for an event, a box for the task) with its name, and each
        // flow as a line ending in an arrow head in the line's colour; the PNG is drawn too. A layout key that the process
        // type does not have is refused.
        [Fact]
        public void StandardTenant_RendersAnImportedProcessThroughTheRenderRoute_UnknownLayoutIsRefused()
        {
            var context = Tenant();
            var diagram = Import(context, _folder);
            var shapes = diagram.GetShapes().ToList();
            var nodes = new[] { "OTX_EV_START", "OT_FUNC", "OTX_EV_END" }.Select(t => shapes.Single(s => s.Item.Type == t)).ToList();
            for (var i = 0; i < nodes.Count; i++)
            {
                nodes[i].Size = context.Method.GetShapeType(nodes[i]).DefaultSize;
                nodes[i].Position = new PointF(200 + 800 * i, 500 - nodes[i].Size.Height / 2);
            }
            var flows = shapes.Where(s => s.Item.Kind == ItemKind.CXN).ToList();
            foreach (var flow in flows)
            {
                var (from, to) = (flow.GetSourceShapes().Single(), flow.GetTargetShapes().Single());
                flow.Points = new[] { new PointF(from.Position.X + from.Size.Width, 500), new PointF(to.Position.X, 500) };
            }
            context.Storage.StoreWithDependencies(diagram);
            var viewer = Viewer(context);
            var routes = MvcTestHost.Routes();
            var path = $"~/{_collection}/alpha/_api/rest/diagram/{diagram.OriginKey}/render/1033/";
            // The request runs in the tenant's web application (WebApplication.Current, by the request's route).
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/" + path.Substring(2), ""), new HttpResponse(new StringWriter()));
            HttpContext.Current.Request.RequestContext.RouteData = routes.GetRouteData(new MvcTestHost.RoutingContext(path + "main"));

            var svg = DiagramRenderTests.Render(routes, context, viewer, path + "main", out var result);

            Assert.Equal(200, svg.Response.StatusCode);
            var content = Assert.IsType<ContentResult>(result).Content;
            foreach (var (type, symbol, name) in new[] { ("STX_EV_START", "ellipse", "Order received"), ("ST_FUNC", "rect", "Check order"), ("STX_EV_END", "ellipse", "Order done") })
            {
                Assert.Matches($@"<!-- {type} [^>]*-->\s*<{symbol} [^>]*stroke:#\w+;[^>]*/>\s*<text [^>]*><tspan [^>]*>{name}</tspan>", content);
            }
            foreach (var flow in flows)
            {
                Assert.Matches($@"<marker id=""(\w+)""[^>]*><path [^>]*fill:Black;[^>]*/></marker></defs><polyline [^>]*marker-end=""url\(#\1\)"" data-pz-shape-id=""{flow.OriginKey}""", content);
            }
            var png = DiagramRenderTests.Render(routes, context, viewer, path + "main.png", out var image);
            Assert.Equal(200, png.Response.StatusCode);
            Assert.Equal("image/png", Assert.IsType<FileContentResult>(image).ContentType);
            var refused = DiagramRenderTests.Render(routes, context, viewer, path + "nosuchlayout", out var warning);
            Assert.Equal(400, refused.Response.StatusCode);
            Assert.Equal("layoutKey is invalid!", (string)MvcTestHost.Json((JsonNetResult)warning)["message"]);
        }

        // The BPMN REST import (POST {storagecollection}/{tenant}/_api/v1/bpmn) of an editor on the standard tenant takes
        // the file's process and answers with its elements, which the tenant holds; a file that is no BPMN is refused.
        [Fact]
        public void StandardTenant_ImportsABpmnFileThroughTheRestRoute_MalformedFileIsRefused()
        {
            var context = Tenant();
            ApiTestHost.RegisterServices(context);
            ApiTestHost.SignIn(context.Storage, context, Role.Editor);

            var response = ApiTestHost.Send(HttpMethod.Post, $"/{_collection}/alpha/_api/v1/bpmn", new StringContent(ORDER));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var process = JObject.Parse(response.Content.ReadAsStringAsync().Result)["values"].Single();
            Assert.Equal("process", (string)process["properties"]["type"]);
            Assert.Equal(new[] { "OTX_EV_END:Order done", "OTX_EV_START:Order received", "OT_FUNC:Check order" },
                context.Storage.LoadByOriginKey<IDiagram>((string)process["id"]).GetShapes().Where(s => s.Item.Kind != ItemKind.CXN)
                    .Select(s => s.Item.Type + ":" + s.Item.GetAttributeValue<string>("AT_NAME", context.DefaultDataCulture)).OrderBy(v => v, StringComparer.Ordinal));
            Assert.Equal(HttpStatusCode.BadRequest, ApiTestHost.Send(HttpMethod.Post, $"/{_collection}/alpha/_api/v1/bpmn", new StringContent("<definitions")).StatusCode);
        }

        // The tenant made from the standard template takes a BPMN file with every kind of element of DELIVERY: each
        // element is in the tenant as the importer maps it, on the process its events, tasks, gateways and the
        // conditions of the named flows ("no", "yes", ...), beside it the call activity's global task and the data
        // object (items of their facets, see README), and each sequence flow of the file but the call activity's is on
        // the process between the nodes it names (a named flow through its condition: source -> condition -> target).
        // The BPMN exporter, run on the imported process as the program runs an export (PluginExtensions.Export, its
        // default settings with the target folder), writes the process with the name of each element on it (a
        // condition's as its flow's) into a .bpmn file and logs no error: the layout HorizontalBpmn it names is in the
        // template's layout configuration.
        [Fact]
        public void StandardTenant_ImportsEveryKindOfBpmnElement_AndExportsItWithoutError()
        {
            var context = Tenant();
            var names = new[] { "Courier arrived", "Hand over goods", "Notify whom?", "Order cancelled", "Order delivered", "Order received", "Order rejected", "Order valid?", "Pack goods", "Prepare", "Prepared", "Repeat order", "Two days", "Write invoice", "handed over", "no", "nobody", "yes" };

            var diagram = Import(context, _folder, DELIVERY);

            Assert.Equal(names,
                diagram.GetShapes().Where(s => s.Item.Kind != ItemKind.CXN).Select(s => s.Item.GetAttributeValue<string>("AT_NAME", ExternalServices.GetDataCulture())).Where(n => n != null).Distinct().OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "OTX_FUNC_GLOBAL_CONTAINER:Ship goods", "OTX_TECH_TRM_CONTAINER:" },
                context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OTX_FUNC_GLOBAL_CONTAINER", "OTX_TECH_TRM_CONTAINER" }, permissionType: PermissionType.None)
                    .Select(i => i.Type + ":" + i.GetAttributeValue<string>("AT_NAME", ExternalServices.GetDataCulture())).OrderBy(v => v, StringComparer.Ordinal));
            var file = XDocument.Parse(DELIVERY).Descendants().ToList();
            var nodes = file.Where(e => e.Attribute("id") != null && e.Name.LocalName != "callActivity").ToDictionary(e => (string)e.Attribute("id"), e => (string)e.Attribute("name"));
            var flows = file.Where(e => e.Name.LocalName == "sequenceFlow" && nodes.ContainsKey((string)e.Attribute("sourceRef")) && nodes.ContainsKey((string)e.Attribute("targetRef")))
                .Select(f => (source: nodes[(string)f.Attribute("sourceRef")], name: (string)f.Attribute("name"), target: nodes[(string)f.Attribute("targetRef")]))
                .SelectMany(f => f.name == null ? new[] { f.source + " -> " + f.target } : new[] { f.source + " -> " + f.name, f.name + " -> " + f.target });
            string Name(IShape shape) => shape.Item.GetAttributeValue<string>("AT_NAME", ExternalServices.GetDataCulture());
            Assert.Empty(flows.Except(diagram.GetShapes().Where(s => s.Item.Type == "CT_ACTIV_1").Select(c => Name(c.GetSourceShapes().Single()) + " -> " + Name(c.GetTargetShapes().Single()))));
            var exporter = (IExporter)PluginManager.GetInstance().Plugins["BpmlExporter"].GetInstance();
            var folder = Directory.CreateDirectory(Path.Combine(_folder, "export")).FullName;
            var log = new PluginTests.RecordingEventLog();
            Assert.True(exporter.Export(new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), null, null),
                Settings(exporter, "ExportTargetFolderPath", folder), new IEntity[] { diagram }, new PluginOptions(log, null)), string.Join("\n", log.Events));
            Assert.DoesNotContain(log.Events, e => e.Type <= TraceEventType.Error);
            var exported = File.ReadAllText(Directory.GetFiles(folder, "*.bpmn").Single());
            Assert.All(names, name => Assert.Contains($"name=\"{name}\"", exported));
        }

        // Web hooks registered through the API (POST _api/v1/webhooks) on the standard tenant, under the hook folder that the
        // template brings, for the elements created and updated in its processes facet are called by the program when a task
        // is created and renamed through the data API: a listener at 127.0.0.1 receives the CloudEvent of each, with its
        // event type and the task's data: as the processes' grid shows it for the hook registered with format "legacy", in
        // the v1 form (the data API's list of elements) for the one registered with format "v1".
        [Fact]
        public void StandardTenant_WebHooks_OnElementCreatedAndUpdated_SendTheElementToTheirUrl()
        {
            var context = Tenant();
            ApiTestHost.RegisterServices(context);
            ApiTestHost.SignIn(context.Storage, context, Role.Editor);
            var api = $"/{_collection}/alpha/_api/v1/";
            using (var listener = Listener(out var url))
            {
                foreach (var (e, format) in new[] { ("elementcreated", "legacy"), ("elementupdated", "v1"), ("elementupdated", "powerplatform") })
                {
                    PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Post, api + "webhooks", JObject.FromObject(new { name = format, url, method = "POST", @event = e, facet = "processes", dataToSend = "grid", format })));
                }
                var task = new { properties = new { facetName = "processes", type = "task" } };
                var name = new { key = "name", values = new[] { new { lcid = 1033, value = "Check order" } } };

                var id = (string)PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Post, api + "data/elements", JObject.FromObject(task)))["id"];
                var created = Call(listener);
                PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Post, api + "data/elements", JObject.FromObject(new { id, task.properties, attributes = new[] { name } })));
                // The two update hooks are called side by side, in either order.
                var both = new[] { Call(listener), Call(listener) };
                var updated = both.Single(u => u.SelectToken("data.values") != null);
                var powerPlatform = both.Single(u => u != updated);

                Assert.Equal("AVTX_EVENT_ELEMENT_CREATED", (string)created["eventType"]);
                Assert.Equal("AVTX_EVENT_ELEMENT_UPDATED", (string)updated["eventType"]);
                Assert.Equal(new[] { id, id, id }, new[] { (string)created.SelectToken("data.elements[0].id"), (string)updated.SelectToken("data.values[0].id"), (string)powerPlatform.SelectToken("data.id") });
                Assert.Equal("Check order", (string)updated.SelectToken("data.values[0].attributes[?(@.key == 'name')].values[0].value"));
            }
        }

        // A web hook registered through the API on the processes facet is run from the menu (Menu/RunHooksOnNavigation, the
        // toolbar's execute-hook button) on a process selected in the processes' grid: the listener receives the process
        // while the action runs the hook under the signed-in editor. An id the storage does not hold is an error.
        [Fact]
        public void StandardTenant_RunHooksOnNavigation_SendsTheSelectedProcessToTheHooksUrl_UnknownIdIsAnError()
        {
            var context = Tenant();
            ApiTestHost.RegisterServices(context);
            var editor = ApiTestHost.SignIn(context.Storage, context, Role.Editor);
            var api = $"/{_collection}/alpha/_api/v1/";
            using (var listener = Listener(out var url))
            {
                var hook = (string)PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Post, api + "webhooks", JObject.FromObject(new { name = "shipping", url, method = "POST", facet = "processes", dataToSend = "grid", format = "v1" })))["id"];
                var process = new { properties = new { facetName = "processes", type = "process" }, attributes = new[] { new { key = "name", values = new[] { new { lcid = 1033, value = "Shipping" } } } } };
                var id = (string)PortalApiTests.Ok(ApiTestHost.Send(HttpMethod.Post, api + "data/elements", JObject.FromObject(process)))["id"];
                int Run(string hookId)
                {
                    var controller = MvcTestHost.Controller(new MenuController(), context, editor.OriginKey, "Menu", "RunHooksOnNavigation", new { data = "editor", lcid = "1033", id = "Processes", render = "Grid" }, new NameValueCollection { ["contextKey"] = id }, null);
                    var selection = MvcTestHost.Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection");
                    return (int)JObject.Parse(((ContentResult)controller.RunHooksOnNavigation(hookId, selection)).Content)["opResult"]["Type"];
                }

                // The action waits for its hooks: the listener answers meanwhile.
                var call = Task.Run(() => Call(listener));
                Assert.Equal((int)OperationResultType.FacetViewRefresh, Run(hook));
                Assert.Equal(id, (string)call.Result.SelectToken("data.values[0].id"));
                Assert.Equal((int)OperationResultType.Error, Run("no-such-hook"));
            }
        }

        // A listener at 127.0.0.1 on a free port, started; its url.
        private static HttpListener Listener(out string url)
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            var listener = new HttpListener { Prefixes = { url } };
            listener.Start();
            return listener;
        }

        // The next call the listener receives (answered OK): its CloudEvent.
        private static JObject Call(HttpListener listener)
        {
            var call = listener.GetContextAsync();
            Assert.True(call.Wait(TimeSpan.FromSeconds(30)), "The web hook was not called.");
            var cloudEvent = JObject.Parse(new StreamReader(call.Result.Request.InputStream).ReadToEnd());
            call.Result.Response.Close();
            return cloudEvent;
        }

        // A BPMN file (by default ORDER) imported into the tenant by the BPMN importer, as its plugin's settings name the
        // file; the process.
        internal static IDiagram Import(StorageContext context, string folder, string bpmn = ORDER)
        {
            var file = Path.Combine(folder, "order.bpmn");
            File.WriteAllText(file, bpmn);
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
            var importer = (IImporter)PluginManager.GetInstance().Plugins["BpmnImporter"].GetInstance();

            Assert.True(importer.Import(new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), null, null),
                Settings(importer, "InputFilePath", file), context.Storage, new PluginOptions(ExternalServices.SystemEventLog, null)));
            return context.Storage.FindEntities<IDiagram>(typeStringFilter: new[] { "MTX_SUB_PROCESS" }, permissionType: PermissionType.None).Single();
        }

        // The plugin's default settings with the one setting given, as a user fills its settings form.
        private static string Settings(IPlugin plugin, string name, string value)
        {
            var builder = new SettingsBuilder();
            builder.FromXml(plugin.GetDefaultSettings());
            var settings = builder.ToSettingCollection();
            settings.GetSetting(name).Value = value;
            builder.FromSettingCollection(settings);
            return builder.ToXml(plugin.GetPluginName());
        }

        // A viewer of the tenant, the user of the requests on the viewer's context.
        private static string Viewer(StorageContext context)
        {
            var viewer = MvcTestHost.User(context.Storage, "viewer", "ATX_ROLE_VIEWER");
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Viewer));
            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService("viewer", context.Storage.LoadByOriginKey<IUser>(viewer)));
            return viewer;
        }

        // The system administration storage, a collection in it and a tenant of the collection, each made by the
        // selection service (in a pool, the database mode of the program's settings); the tenant's storage context.
        private TenantContext Tenant()
        {
            Assert.True(_selection.TryCreateSysAdmin(out _));
            var sysAdmin = WebApplication.SysAdminApplication.StorageContext;
            _selection.CreateStorageCollection(sysAdmin, _collection, "pool");
            _selection.CreateStorage((StorageCollectionContext)WebApplication.GetWebApplication(_collection, "_admin").StorageContext, "alpha", "pool");
            return (TenantContext)WebApplication.GetWebApplication(_collection, "alpha").StorageContext;
        }
    }
}
