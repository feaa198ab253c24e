/*
 * Builds a small diagram in a fresh temporary memory storage and renders it as the program does,
 * checking the SVG and JSON output, the swimlane renderer and the canvas fallback. BuildDiagram
 * first stores the diagram with its shapes and then gives the storage its configuration: the
 * method from CreateMethod, its API names from CreateApiNames and an empty rule set. It wraps the
 * storage in a FixedContext and reloads the diagram from there. Render registers a user service
 * inside its own thread context, makes a viewer token and reads LayoutingHelper's stream back as
 * text.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Canvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Rendering;
using Evvitor.Base.Rendering.CustomRenderer;
using Evvitor.Plugin.MemoryStorage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvitor.Tests
{
    public class RenderingTests
    {
        // A diagram of a file storage: two shapes whose items are joined by a connection shape.
        private sealed class Model
        {
            /// <summary>
            /// Gives Render both the storage the diagram is reloaded from and the method it renders
            /// with.
            /// </summary>
            public FixedContext Context;
            /// <summary>
            /// The stored diagram as the context's storage loads it back, not the transient
            /// instance it was built from.
            /// </summary>
            public IDiagram Diagram;
            /// <summary>
            /// The shapes stay the transient instances from AddShape; the tests use them only for
            /// their origin keys.
            /// </summary>
            public IShape First;
            public IShape Second;
            public IShape Connection;
        }

        // The storage's method, as the program's storages carry one from their configuration template: the diagram
        // type, a symbol for each object type and the structure-building shapes the object types take in the diagram.
        private static Method CreateMethod(string geometry)
        {
            var method = new Method();
            method.OrderedDiagramTypes.Add(new DiagramType { Name = "MT_EEPC" });
            // Each object type is paired with its own shape type, so the diagram type maps exactly
            // two structure-building shapes.
            foreach (var (itemTypeName, shapeTypeName) in new[] { ("OT_FUNC", "ST_FUNC"), ("OT_EVT", "ST_EV") })
            {
                // Every shape type gets the same geometry, so the opacity test changes the symbol
                // of both shapes at once.
                method.OrderedShapeTypes.Add(new ShapeType { Name = shapeTypeName, LocalGeometry = geometry });
                var mapping = new DiagramMapping { DiagramKey = "MT_EEPC" };
                mapping.OrderedShapes.Add(new ShapeRef { Key = shapeTypeName, IsStructureBuilding = true });
                var itemType = new ItemType { Name = itemTypeName, LocalDefaultKind = ItemKind.OBJ };
                itemType.OrderedDiagramMappings.Add(mapping);
                method.OrderedItemTypes.Add(itemType);
            }
            // The connection type has no shape type or diagram mapping, which matches the
            // connection shape being created with a null shape type.
            method.OrderedItemTypes.Add(new ItemType { Name = "CT_ACTIV_1", LocalDefaultKind = ItemKind.CXN });
            return method;
        }

        // The API name of each method type, which the method looks up in the invariant strings of its storage.
        private static Strings CreateApiNames(Method method)
        {
            var strings = new Strings();
            // Covers diagram, shape and item types only, with no attribute or user types. Each API
            // name is the type's own name, so "OT_FUNC" gets the key TextKey + ".ApiName" with the
            // value "OT_FUNC".
            foreach (MethodEntry entry in method.OrderedDiagramTypes.Cast<MethodEntry>().Concat(method.OrderedShapeTypes).Concat(method.OrderedItemTypes))
            {
                strings.TryAddString(entry.TextKey + ".ApiName", entry.Name);
            }
            return strings;
        }

        /// <summary>
        /// Creates a shape and its item, gives both an origin key and places the shape, but stores
        /// nothing; the caller stores them with the diagram.
        /// </summary>
        private static IShape AddShape(IStorage storage, IDiagram diagram, ItemKind kind, string itemType, string shapeType, PointF position, SizeF size)
        {
            var shape = storage.CreateTransientShape();
            shape.Type = shapeType;
            shape.Item = storage.CreateTransientItem(kind);
            shape.Item.Type = itemType;
            // The JSON test finds the shapes by their item's origin key, so each item needs one.
            shape.Item.EnsureOriginKey();
            shape.EnsureOriginKey();
            shape.Diagram = diagram;
            shape.Position = position;
            shape.Size = size;
            shape.IsVisible = true;
            return shape;
        }

        private static Model BuildDiagram(string geometry = "<rect x=\"0\" y=\"0\" width=\"100\" height=\"100\" />")
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            // A new Guid as identity gives each call its own temporary storage, so tests do not
            // see each other's diagrams.
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            var diagram = storage.CreateTransientDiagram();
            diagram.Type = "MT_EEPC";
            diagram.EnsureOriginKey();

            var first = AddShape(storage, diagram, ItemKind.OBJ, "OT_FUNC", "ST_FUNC", new PointF(100, 100), new SizeF(400, 200));
            var second = AddShape(storage, diagram, ItemKind.OBJ, "OT_EVT", "ST_EV", new PointF(100, 600), new SizeF(400, 200));
            // The first shape spans x 100 to 500 and y 100 to 300, so its bottom centre is
            // (300,300). The second starts at y 600, so the connection runs straight down from
            // (300,300) to (300,600), with a width of 0 and a height of 300.
            var connection = AddShape(storage, diagram, ItemKind.CXN, "CT_ACTIV_1", null, new PointF(300, 300), new SizeF(0, 300));
            connection.Points = new[] { new PointF(300, 300), new PointF(300, 600) };
            // Source and target tie the connection shape to the two shapes whose items it joins.
            connection.AddSourceShape(first);
            connection.AddTargetShape(second);

            // All four storables are stored in one call, including the shapes that only reference
            // the diagram.
            storage.StoreWithDependencies(new IStorable[] { diagram, first, second, connection });
            // The configuration that a storage carries: its method with the API names of its types, and a rule set.
            var method = CreateMethod(geometry);
            // The API names go under the invariant culture's two-letter name, the strings the
            // method consults.
            storage.SetObject(CultureInfo.InvariantCulture.TwoLetterISOLanguageName, CreateApiNames(method));
            storage.SetMethod(method);
            storage.SetObject(new RuleSet());
            // The program renders the stored diagram as its context's storage gives it.
            var context = new FixedContext(storage);
            // The diagram is loaded anew through the context, so rendering works on what the
            // storage holds.
            return new Model { Context = context, Diagram = context.Storage.LoadByOriginKey<IDiagram>(diagram.OriginKey), First = first, Second = second, Connection = connection };
        }

        // The way RestController.Render and EvvitorSvg render: LayoutingHelper.RenderToStream with the canvas of the extension,
        // under a token of the current user, whom the user service reports (as BackgroundRenderingManager registers it).
        private static string Render(Model model, string extension)
        {
            // The system user of the storage stands in as the signed-in user both for the token
            // and for the user service.
            var user = model.Context.Storage.GetSystemUser();
            // The user service registration is made inside this thread context, which ends with
            // the using block after rendering.
            using (ThreadManager.CreateCurrentThreadContext())
            {
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user));
                // Viewer role, with no further token arguments given.
                var token = new ContextToken(model.Context, Role.Viewer, user, null, null);
                using (var stream = LayoutingHelper.RenderToStream(new LayoutingHelper.RenderParams
                {
                    extension = extension,
                    diagram = model.Diagram,
                    culture = CultureInfo.InvariantCulture,
                    canvas = CanvasFactory.CreateCanvas(extension),
                    token = token,
                    usePrepare = false
                }, model.Context.Method, out _))
                {
                    Assert.NotNull(stream);
                    // Reads the whole rendered stream as text; the outer using disposes the stream
                    // afterwards.
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        [Fact]
        public void Diagram_RendersToSvg_WithItsShapesAndTheirConnection()
        {
            var model = BuildDiagram();

            var svg = Render(model, "SVG");

            // Leading whitespace is ignored, but the output must begin as markup.
            Assert.StartsWith("<", svg.TrimStart());
            Assert.Contains($"data-pz-shape-id=\"{model.First.OriginKey}\"", svg);
            Assert.Contains($"data-pz-shape-id=\"{model.Second.OriginKey}\"", svg);
            // The connection is drawn as a polyline through its own points.
            Assert.Contains($"data-pz-shape-id=\"{model.Connection.OriginKey}\"", svg);
            // Checks only that some polyline exists, not that it uses the connection's points.
            Assert.Contains("<polyline", svg);
        }

        [Fact]
        public void Diagram_RendersToJson_WithItsShapes()
        {
            var model = BuildDiagram();

            var json = JObject.Parse(Render(model, "JSON"));

            // The JSON carries the diagram's origin key as "key" and lists each symbol's item
            // origin key as "ItemId".
            Assert.Equal(model.Diagram.OriginKey, (string)json["key"]);
            var itemIds = json["symbols"].Select(s => (string)s["ItemId"]).ToList();
            Assert.Contains(model.First.Item.OriginKey, itemIds);
            Assert.Contains(model.Second.Item.OriginKey, itemIds);
        }

        // The swimlane renderer looks for lane-defining objects in the association diagram of a function's item. A free
        // text there is a shape without an item, which it passes over.
        [Fact]
        public void SwimLaneRenderer_PassesOverAShapeWithoutItem_InTheAssociationDiagram()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            var method = new Method();
            method.OrderedDiagramTypes.Add(new DiagramType { Name = "MT_EEPC" });
            method.OrderedDiagramTypes.Add(new DiagramType { Name = "MT_FUNC_ALLOC_DGM" });
            method.OrderedShapeTypes.Add(new ShapeType { Name = "ST_FUNC", LocalGeometry = "<rect x=\"0\" y=\"0\" width=\"100\" height=\"100\" />" });
            var mapping = new DiagramMapping { DiagramKey = "MT_EEPC" };
            // The shape is marked as a function shape, the kind whose item's association diagram
            // the swimlane renderer looks into.
            mapping.OrderedShapes.Add(new ShapeRef { Key = "ST_FUNC", IsStructureBuilding = true, Type = ShapeRefType.Function });
            // MT_FUNC_ALLOC_DGM is declared as the association diagram type of functions, so the
            // allocation diagram below is the one searched.
            var itemType = new ItemType { Name = "OT_FUNC", LocalDefaultKind = ItemKind.OBJ, AssociationDiagram = "MT_FUNC_ALLOC_DGM" };
            itemType.OrderedDiagramMappings.Add(mapping);
            method.OrderedItemTypes.Add(itemType);

            var diagram = storage.CreateTransientDiagram();
            diagram.Type = "MT_EEPC";
            diagram.EnsureOriginKey();
            var function = AddShape(storage, diagram, ItemKind.OBJ, "OT_FUNC", "ST_FUNC", new PointF(100, 100), new SizeF(400, 200));
            var allocation = storage.CreateTransientDiagram();
            allocation.Type = "MT_FUNC_ALLOC_DGM";
            allocation.EnsureOriginKey();
            // A shape with neither a type nor an item, standing for the free text.
            var freeText = storage.CreateTransientShape();
            freeText.EnsureOriginKey();
            freeText.Diagram = allocation;
            freeText.Position = new PointF(100, 100);
            freeText.Size = new SizeF(400, 200);
            storage.StoreWithDependencies(new IStorable[] { diagram, function, allocation, freeText });
            // The allocation diagram records the function item's origin key and is linked to that
            // item after both are stored.
            allocation.SetAttributeValue("application/x-attribute.originkey", CultureInfo.InvariantCulture, function.Item.OriginKey);
            function.Item.AddLinkedDiagram(allocation);
            storage.SetObject(CultureInfo.InvariantCulture.TwoLetterISOLanguageName, CreateApiNames(method));
            storage.SetMethod(method);
            storage.SetObject(new RuleSet());
            var context = new FixedContext(storage);
            var user = context.Storage.GetSystemUser();
            var options = new RenderingOptions { ContextToken = new ContextToken(context, Role.Viewer, user, null, null) };

            // The arguments are passed as they stand; only how the renderer treats the item-less
            // shape is checked.
            var renderer = new SwimLaneCreatingCustomLayoutRenderer("CT_ACTIV_1,OT_FUNC", true);
            // Record.Exception captures whatever Render throws, or null if it completes.
            var error = Record.Exception(() => renderer.Render(CanvasFactory.CreateCanvas("SVG"), context.Storage.LoadByOriginKey<IDiagram>(diagram.OriginKey),
                context.Method, FontInfo.Empty, CultureInfo.InvariantCulture, true, out _, options));

            // The lane-defining objects are gathered before the layout, which needs the native layouter that is not here.
            Assert.False(error is NullReferenceException, error?.ToString());
        }

        // The fractional opacities of a shape type's geometry, written with a dot, are read alike under a culture whose
        // decimal separator is a comma.
        [Fact]
        public void Diagram_RendersToSvg_WithItsOpacities_UnderACommaCulture()
        {
            var model = BuildDiagram("<rect x=\"0\" y=\"0\" width=\"100\" height=\"100\" style=\"fill:#FF0000;fill-opacity:0.5;stroke:#000000;stroke-opacity:0.5\" />");
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so culture-dependent formatting would turn 0.5
            // into 0,5 and fail the assertions.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var svg = Render(model, "SVG");

                Assert.Contains("fill-opacity:0.5;", svg);
                Assert.Contains("stroke-opacity:0.5;", svg);
            }
            finally
            {
                // Restoring the culture in finally keeps the comma culture from leaking into later
                // tests on this thread, even when an assertion fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        // A canvas name that is no known format falls back to the bitmap canvas.
        [Fact]
        public void UnknownFormat_GivesPngCanvas()
        {
            // "XYZ" is confirmed unknown first, so the next line tests the fallback and not a real
            // format.
            Assert.False(CanvasFactory.IsKnownFormat("XYZ"));
            // The fallback is identified only through its content type.
            Assert.Equal("image/png", CanvasFactory.CreateCanvas("XYZ").ContentType);
        }
    }
}
