/*
 * Builds the list of shape catalogs that the diagram editor offers as templates, each item
 * carrying a name, an id and mxGraph XML. Create reads three display flags from a settings item,
 * picks a source diagram (laid out through a layouter, or unlayouted), and then fills catalogs in
 * a fixed order: general content, diagram content, repository content and layouted diagrams. The
 * general content catalog is always added, and the other three only when they end up with items.
 * Diagram and repository content share one set of seen shape keys, so a shape listed under diagram
 * content is skipped under repository content. Every template is rendered onto an MXS canvas using
 * options built in CreateRenderingOptions.
 */
#region Using directives

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Evvitor.Base.Canvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;

using static Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models.EditorCatalogs;

#endregion Using directives

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public partial class EditorCatalogs : List<EditorCatalog>
    {
        /// <summary>
        /// Attribute written onto an mxCell to name where its shown value comes from, as an
        /// attribute key and an origin key joined by a colon, e.g. "AT_NAME:" plus the shape's
        /// origin key.
        /// </summary>
        private const string DATA_PZ_DISPLAY_VALUE_SOURCE = "data-pz-display-value-source";
        /// <summary>
        /// Attribute that marks the Link template cell; the cell carries it with its own name as
        /// the value.
        /// </summary>
        private const string DATA_PZ_REFERENCE_MARKER = "data-pz-reference-marker";

        /// <summary>
        /// Entry point: throws ParameterException when selection or diagram is null, otherwise
        /// returns the catalogs in display order.
        /// </summary>
        public static EditorCatalogs Create(FacetViewSelection selection, IDiagram diagram)
        {
            if (selection == null)
            {
                throw new ParameterException(nameof(selection), nameof(Create));
            }

            if (diagram == null)
            {
                throw new ParameterException(nameof(diagram), nameof(Create));
            }

            // Settings item looked up by a fixed origin key; when it is not found, all three flags
            // below fall back to true.
            var xmlSet = diagram.Storage.LoadByOriginKey<IItem>("35DC895A-5653-4502-B56C-A68B22AF3DFC");

            // The null-conditional chain means a missing settings item shows the section, while a
            // present item decides by its boolean attribute.
            bool showDiagramContent = xmlSet?.GetAttributeValue<bool>("ATX_SHOW_DIAGRAM_CONTENT") ?? true;
            bool showRepositoryContent = xmlSet?.GetAttributeValue<bool>("ATX_SHOW_REPOSITORY_CONTENT") ?? true;
            bool showLayoutedDiagrams = xmlSet?.GetAttributeValue<bool>("ATX_SHOW_LAYOUTED_DIAGRAM") ?? true;

            // All later rendering and layouting runs under this diagram-view token derived from
            // the selection's token.
            var token = ContextToken.CreateDiagramViewContextToken(selection.Token);
            var defaultLayout = token.Context.LayoutConfig.Types.GetValue(diagram.Type);
            // Keeps only the layouts of the diagram type whose configured layout has
            // ShowInDiagramEditor set; the lookup uses each entry's Key against the layout
            // configuration.
            var layouts = defaultLayout?.OrderedLayouts.Where(l => token.Context.LayoutConfig.Layouts[l.Key].ShowInDiagramEditor);
            var references = layouts.CheckNull();
            // Lazily maps the filtered entries to their full Layout objects; used only for the
            // layouted-diagram catalog.
            var layoutedReferences = references.Select(r => token.Context.LayoutConfig.Layouts[r.Key]);
            var result = new EditorCatalogs();

            RenderDiagram layoutedDiagram;

            // Proxy for the selection; both layouted branches below need it, so without one the
            // unlayouted diagram is used.
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            // First entry flagged UseForDiagramEditorContent, which becomes the reference layout
            // when present.
            var referenceLayout = references.FirstOrDefault(r => r.UseForDiagramEditorContent);

            // Picks the diagram that shape templates are cut from. Hierarchical element types go
            // through the layouting helper. Otherwise the first layout flagged for editor content
            // is used when a proxy exists, or else the unlayouted diagram.
            if (proxy is not null && CommonUtility.In(proxy.ElementType.LayoutName, RuleSetHelper.HIERARCHICAL_LAYOUTS))
            {
                // Hierarchical layouts take precedence over any reference layout.
                layoutedDiagram = LayoutingHelper.GetLayoutedDiagram(diagram, token, null) as RenderDiagram;
            }
            else if (referenceLayout is not null && proxy is not null)
            {
                // Ansicht besitzt ein eindeutiges Referenz-Layout.
                var layout = token.Context.LayoutConfig.Layouts[referenceLayout.Key];
                // The layouter instance is created per call from the layout's configuration and
                // the token context.
                var layouter = layout.Layouter.GetInstance(token.Context);

                // Lays out the proxy's mapped diagram with the layout's providers; the result is
                // cast to RenderDiagram for the shape queries that follow.
                layoutedDiagram = layouter.Layout(proxy.GetMappedDiagram(), token, layout.Layouter.Providers) as RenderDiagram;
            }
            else
            {
                // Ansicht besitzt kein eindeutiges Referenz-Layout.
                // Daher wird es hier "simuliert". Es findet ansonsten kein Layouting statt.
                layoutedDiagram = new RenderDiagram(diagram, token.Context.Method, diagram.Type, token);
            }

            // General Content
            var generalContentCatalog = new EditorCatalog()
            {
                TextKey = "EditorCatalog.GeneralContent"
            };

            // General content is added first and unconditionally, so it always heads the result.
            AddGeneralContentCatalogItems(generalContentCatalog);
            result.Add(generalContentCatalog);

            // Keys of (shape type key, item origin key) already turned into items; Tuple compares
            // by value, so equal pairs from different shapes count as duplicates.
            var generatedShapes = new HashSet<Tuple<string, string>>();

            // Created even when the section is switched off; it is only added to the result inside
            // AddDiagramContent and only when it has items.
            var diagramContentCatalog = new EditorCatalog()
            {
                TextKey = "EditorCatalog.DiagramContent"
            };

            // Diagram Content
            if (showDiagramContent)
            {
                // Runs before repository content, so when a shape appears in both it is listed
                // here and skipped there.
                AddDiagramContent(token, result, layoutedDiagram, generatedShapes, diagramContentCatalog);
            }

            // Repository Content
            if (showRepositoryContent)
            {
                // Receives the same generatedShapes set, already holding the diagram-content keys.
                AddRepositoryContent(token, result, layoutedDiagram, generatedShapes);
            }

            // Layouted Diagram
            if (showLayoutedDiagrams)
            {
                // Uses the layout list rather than the source diagram, producing one whole-diagram
                // template per layout.
                AddLayoutedDiagrams(diagram, token, layoutedReferences, result);
            }

            return result;
        }

        /// <summary>
        /// Adds each visible structure-building shape, in sorted order, to the diagram-content
        /// catalog, subject to the shared duplicate check.
        /// </summary>
        private static void AddDiagramContent(ContextToken token, EditorCatalogs result, RenderDiagram layoutedDiagram, HashSet<Tuple<string, string>> generatedShapes, EditorCatalog diagramContentCatalog)
        {
            foreach (var shape in layoutedDiagram.GetSortedShapes().Where(s => s.IsStructureBuilding(null, false) && s.IsVisible))
            {
                AddItemIfNew(token, diagramContentCatalog, shape, generatedShapes);
            }

            // An empty catalog is left out of the result.
            if (diagramContentCatalog.Items.IsNotEmpty())
            {
                result.Add(diagramContentCatalog);
            }
        }

        /// <summary>
        /// Adds two fixed templates: a free-text cell whose shown value is bound to the free-text
        /// attribute with an item origin key placeholder, and a Link cell carrying the reference
        /// marker. Both are 40 by 20 text cells that cannot be edited in place.
        /// </summary>
        private static void AddGeneralContentCatalogItems(EditorCatalog editorCatalog)
        {
            editorCatalog.Items.Add(new EditorCatalog.Item
            {
                DisplayName = "Text",
                ShapeId = "FreeTextShape",
                GraphXml = @"<mxGraphModel dx=""388.61"" dy=""101.39"" grid=""1"" gridSize=""10"" guides=""1"" tooltips=""1"" connect=""1"" fold=""1"" page=""1"" pageScale=""1"" pageWidth=""50"" pageHeight=""30""><root><mxCell id=""1"" " + DATA_PZ_DISPLAY_VALUE_SOURCE + @"=""ATX_FREE_TEXT:[ITEM_ORIGIN_KEY]"" value=""" + HttpUtility.HtmlEncode("Text") + @""" style=""text;html=1;editable=0;strokeColor=none;fillColor=none;align=center;verticalAlign=middle;whiteSpace=wrap;;overflow=hidden;"" vertex=""1""><mxGeometry width=""40"" height=""20"" as=""geometry""/></mxCell></root></mxGraphModel>",
            });

            editorCatalog.Items.Add(new EditorCatalog.Item
            {
                DisplayName = "Link",
                ShapeId = "ReferenceShape",
                GraphXml = @"<mxGraphModel dx=""388.61"" dy=""101.39"" grid=""1"" gridSize=""10"" guides=""1"" tooltips=""1"" connect=""1"" fold=""1"" page=""1"" pageScale=""1"" pageWidth=""50"" pageHeight=""30""><root><mxCell id=""1"" " + DATA_PZ_REFERENCE_MARKER + @"=""" + DATA_PZ_REFERENCE_MARKER + @""" value=""" + HttpUtility.HtmlEncode("Link") + @""" style=""text;html=1;editable=0;strokeColor=none;fillColor=none;align=center;verticalAlign=middle;whiteSpace=wrap;overflow=hidden;"" vertex=""1""><mxGeometry width=""40"" height=""20"" as=""geometry""/></mxCell></root></mxGraphModel>",
            });
        }

        /// <summary>
        /// Adds one item showing the whole diagram laid out with the given layout; rendering
        /// failures are logged and the item is left out.
        /// </summary>
        private static void AddItem(ContextToken token, EditorCatalog editorCatalog, IDiagram diagram, Layout layout)
        {
            string resultString = null;

            try
            {
                // Any exception from layouting or rendering is caught below, so one broken layout
                // does not stop the others.
                resultString = CalculateMxGraphString(token, diagram, layout);
            }
            catch (Exception ex)
            {
                ex.LogException();
            }

            // Null here means the render threw; an item id combines diagram origin key and layout
            // key, e.g. origin key D1 and layout key L2 give "D1_L2".
            if (resultString != null)
            {
                editorCatalog.Items.Add(new EditorCatalog.Item
                {
                    DisplayName = layout.GetLocalizedDisplayName(token.Context.Storage, null, CultureVariant.Standard),
                    ShapeId = $"{diagram.OriginKey}_{layout.Key}",
                    GraphXml = resultString,
                });
            }
        }

        /// <summary>
        /// Adds a template for one shape unless its key pair was seen before; shapes without a
        /// resolvable shape type are skipped.
        /// </summary>
        private static void AddItemIfNew(ContextToken token, EditorCatalog editorCatalog, IShape shape, HashSet<Tuple<string, string>> generatedShapes)
        {
            if (shape == null)
            {
                return;
            }

            var shapeType = token.Context.Method.GetShapeType(shape);
            if (shapeType == null)
            {
                return;
            }

            // A shape with no item yields a null second element, so two item-less shapes of the
            // same type collapse to one entry.
            var typeShapeOriginKeyTuple = new Tuple<string, string>(shapeType?.Key, shape?.Item?.OriginKey);

            if (generatedShapes.Contains(typeShapeOriginKeyTuple))
            {
                return;
            }

            // The key is recorded before rendering, so a shape whose template turns out empty
            // still blocks later duplicates.
            generatedShapes.Add(typeShapeOriginKeyTuple);

            // Display name
            object displayNameRaw = null;

            // Render shapes supply their display value directly; other shapes look the name up
            // with culture, role, context and user from the token.
            if (shape is RenderShape renderShape)
            {
                displayNameRaw = renderShape.GetDisplayAttributeValue("AT_NAME", ExternalServices.GetDataCulture(), token.Role);
            }
            else
            {
                displayNameRaw = shape.FindAttributeValue("AT_NAME", ExternalServices.GetDataCulture(), token.Role, token.Context, token.User);
            }

            // Formatting through "{0}" turns any attribute value into text and a missing value
            // into an empty string.
            var displayName = string.Format("{0}", displayNameRaw ?? string.Empty);

            // Display name origin key
            var displayNameOriginKey = shape.OriginKey;

            string mxGraphString;

            try
            {
                mxGraphString = CalculateMxGraphString(token, shape);
            }
            catch (Exception ex)
            {
                ex.LogException();

                // Fallback tile when rendering fails: a white box with a bar in the shape type's
                // colour and a name cell bound to AT_NAME of this shape, so the shape stays in the
                // catalog. The name is HTML-encoded before insertion.
                mxGraphString = @"<mxGraphModel dx=""388.61"" dy=""101.39"" grid=""1"" gridSize=""10"" guides=""1"" tooltips=""1"" connect=""1"" fold=""1"" page=""1"" pageScale=""1"" pageWidth=""140"" pageHeight=""90""><root><mxCell id=""11"" value="""" style=""group"" vertex=""1"" connectable=""0""><mxGeometry x=""8"" y=""5"" width=""124"" height=""80"" as=""geometry""/></mxCell><mxCell id=""10"" value="""" style=""group"" parent=""11"" vertex=""1"" connectable=""0""><mxGeometry width=""124"" height=""80"" as=""geometry""/></mxCell><mxCell id=""4"" value="""" style=""group;strokeWidth=6;strokeColor=" + shapeType.TypeColor + @";fillColor=" + shapeType.TypeColor + @";"" parent=""10"" vertex=""1"" connectable=""0""><mxGeometry width=""124"" height=""80"" as=""geometry""/></mxCell><mxCell id=""2"" value="""" style=""whiteSpace=wrap;html=1;fillColor=#FFFFFF;"" parent=""4"" vertex=""1""><mxGeometry width=""124.00000000000001"" height=""80"" as=""geometry""/></mxCell><mxCell id=""3"" value="""" style=""whiteSpace=wrap;html=1;fillColor=" + shapeType.TypeColor + @";strokeColor=transparent;"" parent=""4"" vertex=""1""><mxGeometry x=""100"" width=""24"" height=""80"" as=""geometry""/></mxCell><mxCell id=""6"" style=""edgeStyle=orthogonalEdgeStyle;rounded=0;html=1;exitX=0;exitY=0.75;entryX=0;entryY=0.75;"" parent=""4"" source=""3"" target=""3"" edge=""1""><mxGeometry relative=""1"" as=""geometry""/></mxCell><mxCell id=""7"" style=""edgeStyle=orthogonalEdgeStyle;rounded=0;html=1;exitX=1;exitY=0.25;entryX=1;entryY=0.25;"" parent=""4"" source=""3"" target=""3"" edge=""1""><mxGeometry relative=""1"" as=""geometry""/></mxCell><mxCell id=""8"" " + DATA_PZ_DISPLAY_VALUE_SOURCE + @"=""AT_NAME:" + displayNameOriginKey + @""" value=""" + HttpUtility.HtmlEncode(displayName) + @""" style=""text;html=1;editable=0;strokeColor=none;fillColor=none;align=left;verticalAlign=top;whiteSpace=wrap;overflow=hidden;"" parent=""4"" vertex=""1""><mxGeometry width=""100"" height=""80"" as=""geometry""/></mxCell></root></mxGraphModel>";
            }

            // CalculateMxGraphString returns an empty string when the single-shape diagram does
            // not contain this shape; then no item is added.
            if (!string.IsNullOrWhiteSpace(mxGraphString))
            {
                editorCatalog.Items.Add(new EditorCatalog.Item
                {
                    DisplayName = displayName,
                    ShapeId = shape.OriginKey,
                    GraphXml = mxGraphString,
                });
            }         
        }

        /// <summary>
        /// Sets the lane options when the diagram or its assigned content holds objects of a type
        /// configured as lane relevant for this diagram type. Each match is recorded as its
        /// configured triple joined by ", ", e.g. ("T1", "A", 2) gives "T1, A, 2", and the set
        /// drops repeats.
        /// </summary>
        private static void AddLaneRelevantRenderingOptions(IDiagram diagram, ContextToken token, SortedDictionary<string, object> options, SortedDictionary<string, List<Tuple<string, string, int>>> laneRelevantItemTypes, IMethod method)
        {
            if (diagram == null)
            {
                return;
            }

            // Diagram types without a configured list get no lane options at all.
            if (!laneRelevantItemTypes.ContainsKey(diagram.Type))
            {
                return;
            }
            var laneRelevantInformation = new HashSet<string>();

            foreach (var shape in diagram.GetShapes())
            {
                IDiagram associationDiagram = null;
                // Stays false for shapes without an item-type item, so for them only the shape's
                // own item is compared below.
                var exists = false;

                if (shape.Item is not null && method.FindEntityType(shape.Item) is IItemType)
                {
                    var tokenContext = token.Context;
                    var releaseBehaviour = tokenContext.Behaviours.ReleaseBehaviour;

                    // Items under release management are resolved to their version diagram; others
                    // use the shape's child diagram.
                    var diagramUnderReleaseManagement = releaseBehaviour.IsUnderReleaseManagement(shape.Item)
                        ? releaseBehaviour.GetVersionEntity(shape.Item, token.Role, token.User) as IDiagram
                        : shape.GetChildDiagram(null, token);

                    // If the resolved diagram is missing or has no association diagram, the item's
                    // own association diagram is tried instead.
                    if (diagramUnderReleaseManagement is null || !diagramUnderReleaseManagement.TryGetAssociationDiagram(out associationDiagram))
                    {
                        exists = shape.Item.TryGetAssociationDiagram(out associationDiagram);
                    }
                    else
                    {
                        exists = true;
                    }
                }

                foreach (var relevantItemType in laneRelevantItemTypes[diagram.Type])
                {
                    if (exists)
                    {
                        // Only object items in the association diagram whose type equals the
                        // triple's first value count.
                        foreach (var childShape in associationDiagram.GetShapes())
                        {
                            if (childShape.Item != null && childShape.Item.Kind is ItemKind.OBJ && relevantItemType.Item1.Equals(childShape.Item.Type))
                            {
                                _ = laneRelevantInformation.Add(string.Join(", ", relevantItemType.Item1, relevantItemType.Item2, relevantItemType.Item3));
                            }
                        }
                    }

                    // The shape's own item counts too when it is an object of the configured type.
                    if (shape.Item is { Kind: ItemKind.OBJ } && laneRelevantItemTypes.ContainsKey(diagram.Type) && relevantItemType.Item1.Equals(shape.Item.Type))
                    {
                        _ = laneRelevantInformation.Add(string.Join(", ", relevantItemType.Item1, relevantItemType.Item2, relevantItemType.Item3));
                    }
                }
            }

            // Both keys are written only when something matched; otherwise the options lack them.
            if (laneRelevantInformation.Count > 0)
            {
                options["LaneRelevantItemTypes"] = string.Join(";", laneRelevantInformation);
                options["DiagramContainsLaneRelevantInformation"] = true;
            }
        }

        /// <summary>
        /// Builds the layouted-diagram catalog, one item per layout, and adds it only when at least
        /// one layout rendered.
        /// </summary>
        private static void AddLayoutedDiagrams(IDiagram diagram, ContextToken token, IEnumerable<Layout> layouts, EditorCatalogs result)
        {
            var layoutedDiagram = new EditorCatalog
            {
                TextKey = "EditorCatalog.LayoutedDiagram"
            };

            if (!layouts.IsEmpty())
            {
                foreach (var layout in layouts)
                {
                    AddItem(token, layoutedDiagram, diagram, layout);
                }
            }

            if (layoutedDiagram.Items.IsNotEmpty())
            {
                result.Add(layoutedDiagram);
            }
        }

        /// <summary>
        /// Collects repository objects represented in the diagram: visible corona objects of the
        /// diagram itself, for MTX_SCENARIO diagrams also the corona objects in child diagrams of
        /// structure-building interface shapes, and visible corona objects of the association
        /// diagram. Each one goes through the shared duplicate check.
        /// </summary>
        private static void AddRepositoryContent(ContextToken token, EditorCatalogs result, RenderDiagram layoutedDiagram, HashSet<Tuple<string, string>> generatedShapes)
        {
            var relevantShapes = new EditorCatalog
            {
                TextKey = "EditorCatalog.RepositoryContent"
            };
            var representedShapes = layoutedDiagram.GetSortedShapes().Where(s => s.IsCoronaObject(null) && s.IsVisible).ToList();

            if (layoutedDiagram.Type.Equals("MTX_SCENARIO"))
            {
                foreach (var shape in layoutedDiagram.GetSortedShapes().Where(s => s.IsStructureBuilding(null, false) && s.IsInterfaceShape()))
                {
                    var childDiagram = shape.GetChildDiagram(null, token);

                    if (childDiagram != null)
                    {
                        // Shapes from child diagrams are taken without the visibility filter used
                        // elsewhere in this method.
                        representedShapes.AddRange(childDiagram.GetShapes().Where(s => s.IsCoronaObject(null)));
                    }
                }
            }

            // A diagram without an association diagram contributes an empty sequence.
            representedShapes.AddRange((layoutedDiagram.GetAssociationDiagram()?.GetShapes() ?? Enumerable.Empty<IShape>()).Where(s => s.IsCoronaObject(null) && s.IsVisible));

            foreach (var shape in representedShapes)
            {
                AddItemIfNew(token, relevantShapes, shape, generatedShapes);
            }

            if (relevantShapes.Items.IsNotEmpty())
            {
                result.Add(relevantShapes);
            }
        }

        /// <summary>
        /// Renders a single shape as a template: its own diagram is rebuilt with a predicate that
        /// processes only shapes sharing this shape's origin key.
        /// </summary>
        private static string CalculateMxGraphString(ContextToken token, IShape shape)
        {
            var singleShapeMap = new RenderDiagram(shape.Diagram, token.Context.Method, shape.Diagram.Type, null, s =>
            {
                return s.OriginKey.Equals(shape.OriginKey) ? LayoutingHelper.RenderShapePredicate.Process : LayoutingHelper.RenderShapePredicate.Ignore;
            });

            var baseShape = singleShapeMap.GetShapes().FirstOrDefault();

            if (baseShape == null)
            {
                // No shape survived the filter, so the caller gets an empty string and adds no
                // item.
                return string.Empty;
            }

            // Guards against the first remaining shape being a different one.
            if (!baseShape.OriginKey.Equals(shape.OriginKey))
            {
                return string.Empty;
            }

            // Moves the shape to the origin and marks the diagram as layouted before rendering.
            baseShape.Position = new PointF(0, 0);
            singleShapeMap.IsLayouted = true;

            return RenderMxGraphString(token, singleShapeMap);
        }

        /// <summary>
        /// Renders the diagram as laid out by the given layout to diagram XML, the template of a
        /// layouted-diagram item.
        /// </summary>
        private static string CalculateMxGraphString(ContextToken token, IDiagram diagram, Layout layout)
        {
            // Creates the layouter from the layout's configuration, lays out the diagram with its
            // providers and renders the result.
            var layouter = layout.Layouter.GetInstance(token.Context);

            return RenderMxGraphString(token, layouter.Layout(diagram, token, layout.Layouter.Providers));
        }

        /// <summary>
        /// Renders the given diagram in editing mode onto an MXS canvas and returns the canvas
        /// text.
        /// </summary>
        private static string RenderMxGraphString(ContextToken token, IDiagram diagram)
        {
            // prepare image
            var canvas = CanvasFactory.CreateCanvas("MXS");

            // calculate image and map
            var renderingOptions = CreateRenderingOptions(diagram, token);
            // CreateRenderingOptions is called with its default false, so the assignment-symbol
            // settings come from its non-editing branch; only this flag is set to true afterwards.
            renderingOptions["IsInEditingMode"] = true;

            FontInfo fontInfo;

            // The font is disposed as soon as its metrics are captured in FontInfo.
            using (var font = new Font("Arial", 8))
            {
                fontInfo = FontInfo.FromFont(font);
            }

            // The predicate accepts every shape; restricting to one shape already happened when
            // the diagram was built.
            var renderer = DiagramRendererFactory.CreateDiagramRenderer(null, _ => true, renderingOptions);

            // Exceptions thrown during rendering reach the callers, which log them and either skip
            // the item or use the fallback tile.
            renderer.Render(canvas, diagram, token.Context.Method, fontInfo, WebApplication.Current.CurrentCulture, true, out _, false, false);

            var memoryStream = new System.IO.MemoryStream();
            canvas.SaveImage(memoryStream, 1f, canvas.Bounds, null, true, false, diagram);
            // SaveImage leaves the stream at its end, so it is rewound before reading the text
            // back.
            memoryStream.Position = 0;
            var reader = new System.IO.StreamReader(memoryStream);
            var mxGraphString = reader.ReadToEnd();
            // Disposing the reader also closes the memory stream it wraps.
            reader.Dispose();

            return mxGraphString;
        }

        /// <summary>
        /// Builds the renderer's option map from the diagram, the token and application properties;
        /// isInEditingMode selects the assignment-symbol settings.
        /// </summary>
        private static SortedDictionary<string, object> CreateRenderingOptions(IDiagram diagram, ContextToken token, bool isInEditingMode = false)
        {
            var options = new SortedDictionary<string, object>();

            options["BackgroundColor"] = null;
            options["LaneStrokeColor"] = Color.Gray;
            options["Rounding"] = diagram.CurvatureSize;
            options["ContextToken"] = token;

            // A font colour property, when set, overrides element text colour;
            // ColorTranslator.FromHtml accepts values such as "#FF0000".
            var overwriteElementFontColor = WebApplication.Current.Properties.GetProperty("OverwriteElementFontColor") ?? string.Empty;

            if (!string.IsNullOrEmpty(overwriteElementFontColor))
            {
                options["ElementFontColor"] = ColorTranslator.FromHtml(overwriteElementFontColor);
            }

            var laneRelevantItemTypes = WebApplication.Current.Properties.LaneRelevantItemTypes;
            // The method used for lane matching comes from the diagram's application-layer
            // storage.
            var method = diagram.Storage.GetFromApplicationLayerStorage(storage => storage.Context.Method);
            AddLaneRelevantRenderingOptions(diagram, token, options, laneRelevantItemTypes, method);

            // Darstellung SHAPE-Kachel, diese Optionen sind eine Kopie von der RenderingExtension zum Rendern in die DB
            if (isInEditingMode)
            {
                // In editing mode the assignment symbol path and 16 by 16 size are always set.
                options["NoAssignmentSymbol"] = true;
                options["IsInEditingMode"] = true;
                options["RelativeAssignmentSymbolPath"] = "../../../Resources/PluginResources/BasePlugin?resource=Evvitor.Web.Plugin.Base.Resources.icon_diagram_16x16.png";
                options["AssignmentSymbolPixelSize"] = new Size(16, 16);
            }
            else
            {
                // NoAssignmentSymbol is true in both branches; only path and size differ.
                options["NoAssignmentSymbol"] = true;

                // Diagrams flagged to hide assignment symbols get no path and an empty size.
                if (diagram.DisplayFlags.HasFlag(DiagramDisplayFlags.HideAssignmentSymbols))
                {
                    options["RelativeAssignmentSymbolPath"] = null;
                    options["AssignmentSymbolPixelSize"] = Size.Empty;
                }
                else
                {
                    options["RelativeAssignmentSymbolPath"] = "../../../Resources/PluginResources/BasePlugin?resource=Evvitor.Web.Plugin.Base.Resources.icon_diagram_16x16.png";
                    options["AssignmentSymbolPixelSize"] = new Size(16, 16);
                }
            }

            // These two model types are passed to the renderer as ignored for assignments.
            options["IgnoredAssignmentModelTypes"] = new string[] { "MT_FUNC_ALLOC_DGM", "MT_USE_CSE_DGM_UML" };
            options["IgnoredAssignmentModelTypes"] = new string[] { "MT_FUNC_ALLOC_DGM", "MT_USE_CSE_DGM_UML" };
            options["DiagramDisplayFlags"] = WebApplication.Current.Properties.DiagramAttributeDisplay;
            options["AutoLinebreakCharacterCount"] = WebApplication.Current.Properties.CharacterPerLineInDiagram;
            options["RemoveLinebreaks"] = WebApplication.Current.Properties.RemoveLineBreaks;
            options["OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists"] = WebApplication.Current.Properties.OpenExtLinkIfExistByOnClick;
            options["MultiAssignmentPopupDisplayModelType"] = WebApplication.Current.Properties.MultiAssignmentPopupDisplayModelType;
            options["CustomRenderer"] = null;
            options["Log"] = WebApplication.Current.EventLog;
            // Callers catch and log exceptions from rendering, so errors are not hidden inside the
            // renderer.
            options["ThrowsExceptions"] = true;
            options["DiagramDisplayFlags"] = WebApplication.Current.Properties.DiagramAttributeDisplay;
            options["AutoLinebreakCharacterCount"] = WebApplication.Current.Properties.CharacterPerLineInDiagram;
            options["RemoveLinebreaks"] = WebApplication.Current.Properties.RemoveLineBreaks;
            options["OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists"] = WebApplication.Current.Properties.OpenExtLinkIfExistByOnClick;
            options["MultiAssignmentPopupDisplayModelType"] = WebApplication.Current.Properties.MultiAssignmentPopupDisplayModelType;
            // The method object is taken from the application storage context.
            options["Method"] = WebApplication.Current.StorageContext.Method;

            return options;
        }

        /// <summary>
        /// A named group of templates; the shown name is localized from TextKey on every read.
        /// </summary>
        public class EditorCatalog : ILocalizedDisplayName
        {
            public EditorCatalog()
            {
                // The item list is created once and has no setter, so callers fill it in place.
                Items = new List<Item>();
            }

            public string DisplayName => LocalizationHelpers.Localize(TextKey);

            public List<Item> Items { get; }

            public string TextKey { get; set; }

            /// <summary>
            /// One template: ShapeId is a shape origin key, a diagram and layout key pair, or a
            /// fixed id for the general items; GraphXml is the mxGraph model the editor inserts.
            /// </summary>
            public class Item : IDisplayName
            {
                public string DisplayName { get; set; }

                public string GraphXml { get; set; }

                public string ShapeId { get; set; }

                /// <summary>
                /// Returns the same name for every culture.
                /// </summary>
                public string GetDisplayName(System.Globalization.CultureInfo culture)
                {
                    return DisplayName;
                }
            }
        }
    }
}
