using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Canvas;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web;
using Evvitor.Web.Binders;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Xunit;
using static Evvitor.Tests.MvcTestHost;

namespace Evvitor.Tests
{
    // A diagram rendered through the legacy REST API (routes API_REST_RENDERED_DIAGRAM*): the URL resolved through the
    // route table the program builds, the parameters bound by the program's binder, and RestController.Render handing
    // the drawing to a DiagramController of the same request, over a storage of the test's own.
    public class DiagramRenderTests : IDisposable
    {
        // Functions drawn as rectangles in process diagrams ...
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <DiagramTypes>
    <DiagramType Key=""MT_EEPC"" />
    <DiagramType Key=""MT_VAL_ADD_CHN_DGM"" />
  </DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"">
      <AttributeTypes>
        <AttributeType Key=""AT_NAME"" />
      </AttributeTypes>
      <DiagramMapping DiagramKey=""MT_EEPC""><Shape Key=""ST_FUNC"" IsStructureBuilding=""true"" /></DiagramMapping>
    </ItemType>
  </ItemTypes>
  <ShapeTypes>
    <ShapeType Key=""ST_FUNC""><Geometry>&lt;rect x=""0"" y=""0"" width=""100"" height=""100"" /&gt;</Geometry></ShapeType>
  </ShapeTypes>
</MXML>";

        // ... in a facet of functions and processes ...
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
        <ElementType Name=""Process"">
          <Mappings>
            <Mapping EntityTypeString=""MT_EEPC"" Type=""Diagram"" />
            <Mapping EntityTypeString=""MT_VAL_ADD_CHN_DGM"" Type=""Diagram"" />
          </Mappings>
        </ElementType>
      </ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        // ... and the layouts of the processes, all by their API names.
        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""AttributeType.AT_NAME.ApiName"">name</String>
  <String Key=""AttributeType.AT_DESC.ApiName"">description</String>
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""DiagramType.MT_EEPC.ApiName"">process</String>
  <String Key=""ShapeType.ST_FUNC.ApiName"">functionshape</String>
  <String Key=""FacetType.Functions.ApiName"">functions</String>
  <String Key=""ElementType.Function.ApiName"">function</String>
  <String Key=""ElementType.Process.ApiName"">process</String>
  <String Key=""FacetView.Grid.ApiName"">grid</String>
  <String Key=""Layout.Main.ApiName"">main</String>
  <String Key=""Layout.Fixed.ApiName"">fixed</String>
</Strings>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "diagram-render-tests-" + Guid.NewGuid().ToString("N"));
        private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;
        private readonly IStorage _storage;
        private readonly IDisposable _thread;
        private readonly FixedStorageContext _context;
        private readonly string _viewer;
        private readonly RouteCollection _routes;
        private Action _restoreSysAdmin = () => { };

        public DiagramRenderTests()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            Directory.CreateDirectory(_folder);
            _storage = PluginExtensions.CreateFileStorage(Path.Combine(_folder, "processes.symx"), noBackup: true);
            Configure(_storage, METHOD, RULE_SET, STRINGS);
            AddFunctions(_storage);

            // The processes are drawn in the layout "Main", or as their stored fixed graphic.
            var layouts = new LayoutConfig();
            var type = new LayoutType { Key = "MT_EEPC" };
            foreach (var key in new[] { "Main", "Fixed" })
            {
                layouts.OrderedLayouts.Add(new Layout { Key = key });
                type.OrderedLayouts.Add(new LayoutRef { Key = key });
            }
            layouts.OrderedTypes.Add(type);
            _storage.SetObject(layouts);

            // The process "sales" draws both functions.
            var diagram = _storage.CreateTransientDiagram();
            diagram.Type = "MT_EEPC";
            diagram.OriginKey = "sales";
            var y = 100;
            foreach (var function in new[] { "order", "ship" })
            {
                var shape = _storage.CreateTransientShape();
                shape.Type = "ST_FUNC";
                shape.Item = _storage.LoadByOriginKey<IItem>(function);
                shape.OriginKey = function + "-shape";
                shape.Diagram = diagram;
                shape.Position = new System.Drawing.PointF(100, y += 300);
                shape.Size = new System.Drawing.SizeF(400, 200);
                shape.IsVisible = true;
            }
            _storage.StoreWithDependencies(diagram);
            // The value chain "chain", of a type without layouts.
            var chain = _storage.CreateTransientDiagram();
            chain.Type = "MT_VAL_ADD_CHN_DGM";
            chain.OriginKey = "chain";
            _storage.StoreWithDependencies(chain);

            _viewer = User(_storage, "viewer", "ATX_ROLE_VIEWER");
            _thread = ThreadManager.CreateCurrentThreadContext();
            _context = MvcTestHost.Context(_storage);
            SignIn(_context, _viewer);
            _routes = Routes();
        }

        public void Dispose()
        {
            // Render sets the thread's UI culture to the requested one.
            CultureInfo.CurrentUICulture = _uiCulture;
            _restoreSysAdmin();
            _thread.Dispose();
            _context.Dispose();
            _storage.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // A process in its layout "main" goes out as SVG drawing its functions' shapes (DiagramController hands the
        // drawing out); its fixed graphic, which the storage does not hold, is an empty graphic that DiagramController
        // refuses, answered with a warning. A diagram whose type has no layouts has no layout "main": the key is invalid.
        [Fact]
        public void Render_DrawsAProcessAsSvg_MissingFixedGraphicIsRefused()
        {
            var controller = Render("~/tests/tenant/_api/rest/diagram/sales/render/1033/main.svg", out var result);

            var svg = Assert.IsType<ContentResult>(result);
            Assert.Equal("image/svg+xml", svg.ContentType);
            Assert.Contains("data-pz-shape-id=\"order-shape\"", svg.Content);
            Assert.Contains("data-pz-shape-id=\"ship-shape\"", svg.Content);
            Assert.Equal(200, controller.Response.StatusCode);
            // A viewer's request may be cached by proxies.
            Assert.Equal(HttpCacheability.Public, ((CachePolicy)controller.Response.Cache).Cacheability);

            var refused = Render("~/tests/tenant/_api/rest/diagram/sales/render/1033/fixed", out var warning);

            Assert.Equal(404, refused.Response.StatusCode);
            var json = Json((JsonNetResult)warning);
            Assert.Equal("Warning", (string)json["type"]);

            var invalid = Render("~/tests/tenant/_api/rest/diagram/chain/render/1033/main", out var error);

            Assert.Equal(400, invalid.Response.StatusCode);
            Assert.Equal("layoutKey is invalid!", (string)Json((JsonNetResult)error)["message"]);
        }

        // A shape without an item that toggles a group and has a hover title (a lane header of a plugin's layout) gets a
        // click area at its own place, with its title, that toggles the group on a click.
        [Fact]
        public void SaveImage_ItemlessGroupShape_GetsAClickAreaThatTogglesTheGroup()
        {
            var canvas = CanvasFactory.CreateCanvas("SVG");
            var header = canvas.CreateRectangle(new PointF(1000, 2000), new SizeF(500, 300), SizeF.Empty, PenInfo.Empty, BrushInfo.Empty);
            header.Tag = new LaneHeader();
            var sales = _context.Storage.LoadByOriginKey<IDiagram>("sales");
            var token = new ContextToken(_context, Role.Viewer, _context.Storage.LoadByOriginKey<IUser>(_viewer), null, null);

            string svg;
            using (var stream = new MemoryStream())
            {
                StandardDiagramRenderer.SaveImage(canvas, stream, 1f, new RectangleF(0, 0, 3000, 3000), sales, CultureInfo.InvariantCulture,
                    new RenderingOptions { ContextToken = token });
                svg = Encoding.UTF8.GetString(stream.ToArray());
            }

            var area = Regex.Match(svg, "<rect id=\"G[^\"]*\" onclick=\"([^\"]*)\" title=\"Lane A\"[^>]*>");
            Assert.True(area.Success, svg);
            Assert.StartsWith("parent.Symbol_GroupToggleClick(this, 'G", area.Groups[1].Value);
            Assert.Contains("x=\"" + GraphicUtility.ToPixel(1000f, GraphicUtility.RoundingType.Floor).ToString(CultureInfo.InvariantCulture) + "\"", area.Value);
            Assert.Contains("y=\"" + GraphicUtility.ToPixel(2000f, GraphicUtility.RoundingType.Floor).ToString(CultureInfo.InvariantCulture) + "\"", area.Value);
        }

        // A function's shape saved for a process whose storage supplies no release behaviour (a context not compiled yet,
        // so without behaviours) still gets its click area.
        [Fact]
        public void SaveImage_ShapeOfADiagramWithoutReleaseBehaviour_GetsAClickArea()
        {
            var canvas = CanvasFactory.CreateCanvas("SVG");
            var symbol = canvas.CreateRectangle(new PointF(100, 400), new SizeF(400, 200), SizeF.Empty, PenInfo.Empty, BrushInfo.Empty);
            symbol.Tag = _context.Storage.LoadByOriginKey<IDiagram>("sales").GetShapes().Single(s => s.OriginKey == "order-shape");
            var token = new ContextToken(_context, Role.Viewer, _context.Storage.LoadByOriginKey<IUser>(_viewer), null, null);

            string svg;
            using (var uncompiled = new FixedContext(_storage, null, new ApplicationLayerStorageSettings(), skipCompile: true))
            using (var stream = new MemoryStream())
            {
                StandardDiagramRenderer.SaveImage(canvas, stream, 1f, new RectangleF(0, 0, 3000, 3000), uncompiled.Storage.LoadByOriginKey<IDiagram>("sales"),
                    CultureInfo.InvariantCulture, new RenderingOptions { ContextToken = token });
                svg = Encoding.UTF8.GetString(stream.ToArray());
            }

            Assert.Contains("data-pz-shape-id=\"order-shape\"", svg);
        }

        // A picture shown on a function's shape (at y 400, 200 high) at a lower port sits at the shape's lower edge, at an
        // upper port at its upper edge.
        [Fact]
        public void Render_PictureAtAnUpperOrLowerPort_SitsAtThatEdgeOfTheShape()
        {
            var token = new ContextToken(_context, Role.Viewer, _context.Storage.LoadByOriginKey<IUser>(_viewer), null, null);
            foreach (var (port, top) in new[] { (AttributeDisplayPort.LowerLeft, 400f + 200f - 50f), (AttributeDisplayPort.UpperRight, 400f) })
            {
                var sales = new RenderDiagram(_context.Storage.LoadByOriginKey<IDiagram>("sales"), _context.Method, "MT_EEPC", token, isLayouted: true);
                var order = sales.GetShapes().Single(s => s.OriginKey == "order-shape");
                order.SetAttributeValue("AT_DESC", CultureInfo.InvariantCulture, new Bitmap(4, 4));
                var picture = (IAttributeDisplay2)order.AddAttributeDisplay("AT_DESC");
                picture.DisplayFlags = AttributeDisplayFlags.Image;
                picture.Port = port;
                picture.Size = new SizeF(100, 50);
                var canvas = CanvasFactory.CreateCanvas("SVG");

                Assert.True(new StandardDiagramRenderer(new RenderingOptions { ContextToken = token }).Render(canvas, sales, _context.Method, FontInfo.Empty,
                    CultureInfo.InvariantCulture, false, out _));

                var label = canvas.Symbols.Single(s => s.Tag == order).Labels.OfType<LabelBase>().Single(l => l.Symbol != null);
                Assert.Equal(top, label.Symbol.Position.Y);
            }
        }

        // An inactive graphic rectangle on the process, drawn with a single brush and pen, is greyed in the inactive
        // colours.
        [Fact]
        public void Render_InactiveGraphicRectangle_IsGreyed()
        {
            var frame = _storage.CreateTransientItem(ItemKind.GFX);
            frame.Type = "RECTANGLE";
            var shape = _storage.CreateTransientShape();
            shape.Item = frame;
            shape.OriginKey = "frame-shape";
            shape.Diagram = _storage.LoadByOriginKey<IDiagram>("sales");
            shape.Position = new PointF(100, 1000);
            shape.Size = new SizeF(400, 200);
            shape.IsVisible = true;
            shape.IsActive = false;
            _storage.StoreWithDependencies(shape);
            var token = new ContextToken(_context, Role.Viewer, _context.Storage.LoadByOriginKey<IUser>(_viewer), null, null);
            var sales = new RenderDiagram(_context.Storage.LoadByOriginKey<IDiagram>("sales"), _context.Method, "MT_EEPC", token, isLayouted: true);
            var canvas = CanvasFactory.CreateCanvas("SVG");

            Assert.True(new StandardDiagramRenderer(new RenderingOptions { ContextToken = token, InactiveColor = "#C0C0C0", InactiveBorderColor = "#808080" })
                .Render(canvas, sales, _context.Method, FontInfo.Empty, CultureInfo.InvariantCulture, false, out _));

            var rectangle = canvas.Symbols.Single(s => (s.Tag as IShape)?.OriginKey == "frame-shape");
            Assert.Equal(Color.FromArgb(0xC0, 0xC0, 0xC0).ToArgb(), rectangle.Brushes[0].Color.ToArgb());
            Assert.Equal(Color.FromArgb(0x80, 0x80, 0x80).ToArgb(), rectangle.Pens[0].Color.ToArgb());
        }

        // A plugin's lane header: a drawn shape of no item that controls the group "lane-a".
        private sealed class LaneHeader : IGroupShape
        {
            public RectangleF ControlledArea => new RectangleF(1000, 2300, 500, 1000);
            public string ControlledGroupName => "lane-a";
            public string[] GroupNames => null;
            public string HoverTitle => "Lane A";
            public PointF[] NewPoints => null;
            public PointF NewPosition => PointF.Empty;
            public SizeF NewSize => SizeF.Empty;
            public IShape OriginalShape => null;
        }

        // A bar chart layout of the process whose functions are clustered by their start and duration (none set, so one
        // slot each) but which has no lane detection provider lays the functions out as bars, in no lane.
        [Fact]
        public void BarChartLayout_WithoutLaneDetection_LaysOutTheFunctions()
        {
            var clusters = new LayoutConfigProviderSetting<IClusterProvider> { Implementation = "AttributeBasedClusterProvider" };
            foreach (var name in new[] { "DiagramTimeScaleAttribute", "DiagramPrimaryClusterAttribute", "ShapePrimaryStartAttribute", "ShapeSecondaryStartAttribute",
                "ShapePrimaryDurationAttribute", "ShapeSecondaryDurationAttribute" })
            {
                clusters.AddOrUpdateValue(name, "AT_DESC");
            }
            var layouter = new Layouter { Implementation = "BarChartLayouter", Providers = new LayouterProviders { ClusterProviderSetting = clusters } };
            layouter.AddOrUpdateValue("ShapeIntralaneOffsetAttribute", "AT_DESC");
            var token = new ContextToken(_context, Role.Viewer, _context.Storage.LoadByOriginKey<IUser>(_viewer), null, null);

            var bars = layouter.GetInstance(_context).Layout(_context.Storage.LoadByOriginKey<IDiagram>("sales"), token, layouter.Providers);

            Assert.Equal(new[] { "order-shape", "ship-shape" }, bars.GetShapes().Where(s => s.Type == "ST_FUNC").Select(s => s.OriginKey).OrderBy(k => k));
        }

        // A process drawn for the facet's diagram views and re-rendered by the diagram editing operations
        // (BasePlugin/Diagram/Diagram/{facet}.svg?contextKey=..., the area's generic route), with the web application's
        // storage the test's own: the selected process in its layout "Main" goes out as SVG drawing its functions' shapes;
        // a selection of a process the storage does not hold is refused as not found.
        [Fact]
        public void Diagram_DrawsTheSelectedProcessAsSvg_UnknownProcessIsNotFound()
        {
            // The web application the request runs in (WebApplication.Current) has the storage, as a tenant's has its own.
            _restoreSysAdmin = TestHost.KeepSysAdminContext();
            ((SysAdminContext)WebApplication.SysAdminApplication.StorageContext).SetStorage(_storage);

            var svg = Assert.IsType<ContentResult>(Diagram("sales", out var controller));
            Assert.Equal("image/svg+xml", svg.ContentType);
            Assert.Contains("data-pz-shape-id=\"order-shape\"", svg.Content);
            Assert.Contains("data-pz-shape-id=\"ship-shape\"", svg.Content);
            Assert.Equal(HttpCacheability.Public, ((CachePolicy)controller.Response.Cache).Cacheability);

            Assert.Equal(404, Assert.IsType<HttpNotFoundResult>(Diagram("no-such-process", out _)).StatusCode);
        }

        // The viewer's request for the process's diagram in the layout "Main" on the route the program's table gives
        // it, the selection bound by the program's binder and the other parameters as MVC binds them.
        private ActionResult Diagram(string process, out DiagramController controller)
        {
            var routed = _routes.GetRouteData(new RoutingContext("~/tests/tenant/viewer/1033/BasePlugin/Diagram/Diagram/Functions.svg"));
            Assert.Equal("Diagram", routed.Values["controller"]);
            Assert.Equal("Diagram", routed.Values["action"]);
            controller = Routed(new DiagramController(), _context, _viewer, routed, new NameValueCollection { ["contextKey"] = process, ["renderMode"] = "Main" });
            controller.ControllerContext = new ControllerContext(new CachingHttpContext(controller.HttpContext), controller.RouteData, controller);

            return controller.Diagram(Bind<FacetViewSelection>(controller, new FacetViewSelectionBinder(), "selection"),
                Bind<string>(controller, new CustomModelBinder(), "render"), Bind<string>(controller, new CustomModelBinder(), "renderMode"));
        }

        private RestController Render(string path, out ActionResult result) => Render(_routes, _context, _viewer, path, out result);

        // The request of the user on the route the program's table gives the path (a Rest route of the BasePlugin
        // area), with the action's parameters as MVC binds them from the route values (TemplatesTests' too).
        internal static RestController Render(RouteCollection routes, IContext context, string user, string path, out ActionResult result)
        {
            var routed = routes.GetRouteData(new RoutingContext(path));
            Assert.Equal("Rest", routed.Values["controller"]);
            Assert.Equal("Render", routed.Values["action"]);
            var controller = Routed(new RestController(), context, user, routed);
            // The web host's response, whose cache policy the graphic sets.
            controller.ControllerContext = new ControllerContext(new CachingHttpContext(controller.HttpContext), controller.RouteData, controller);

            result = controller.Render(Bind<RestParameters>(controller, new RestParametersBinder(), "parameters"),
                int.Parse((string)routed.Values["culture"], CultureInfo.InvariantCulture), (string)routed.Values["layoutKey"], (string)routed.Values["extension"], null);
            return controller;
        }

        // The request's HTTP context with a response that has a cache policy.
        private sealed class CachingHttpContext : HttpContextBase
        {
            private readonly HttpContextBase _http;

            public CachingHttpContext(HttpContextBase http)
            {
                _http = http;
            }

            public override System.Security.Principal.IPrincipal User { get => _http.User; set => _http.User = value; }
            public override HttpRequestBase Request => _http.Request;
            public override HttpResponseBase Response { get; } = new CachingResponse();
            public override System.Collections.IDictionary Items => _http.Items;
            public override HttpSessionStateBase Session => _http.Session;
            public override object GetService(Type serviceType) => null;
        }

        private sealed class CachingResponse : HttpResponseBase
        {
            public override int StatusCode { get; set; } = 200;
            public override bool TrySkipIisCustomErrors { get; set; }
            public override System.Threading.CancellationToken ClientDisconnectedToken => System.Threading.CancellationToken.None;
            public override HttpCachePolicyBase Cache { get; } = new CachePolicy();
        }

        private sealed class CachePolicy : HttpCachePolicyBase
        {
            public HttpCacheability Cacheability { get; private set; }

            public override void SetCacheability(HttpCacheability cacheability) => Cacheability = cacheability;
        }
    }
}
