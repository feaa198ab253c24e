/*
 * Builds the list of spots in a rendered diagram where the editor can offer to delete a shape,
 * each with a pixel position and localized texts. The constructor runs GetCandidates once and
 * keeps the result. GetCandidates pairs each deletable shape with its canvas symbol by origin key,
 * with GetShape unwrapping the symbol's tag. Connector lines give one candidate at their midpoint
 * or one per corner, and structure-building shapes give one at the symbol's centre. The nested
 * candidate class exposes the diagram and shape as origin-key strings for serialization and
 * reloads them from storage when those strings are set.
 */
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    public class DiagramEditorDeleteCandidates
    {
        private readonly IList<DiagramEditorDeleteCandidate> _Candidates;

        public DiagramEditorDeleteCandidates(IContext context, IDiagram diagram, string render, ICanvas canvas)
        {
            if(string.IsNullOrWhiteSpace(render))
                render = "VerticalProcess";

            // Copying into a list runs the lazy iterator once, so later changes to the diagram or
            // canvas do not change Candidates.
            _Candidates = new List<DiagramEditorDeleteCandidate>(GetCandidates(context, diagram, render, canvas));
        }

        /// <summary>
        /// Each access creates a new read-only wrapper over the same list, so callers cannot add or
        /// remove candidates.
        /// </summary>
        public ReadOnlyCollection<DiagramEditorDeleteCandidate> Candidates => new ReadOnlyCollection<DiagramEditorDeleteCandidate>(_Candidates);

        /// <summary>
        /// A symbol's tag may hold the shape itself or a rendered wrapper around it, and any other
        /// tag gives null.
        /// </summary>
        private static IShape? GetShape(ISymbol symbol)
        {
            var shape = symbol.Tag as IShape;
            if(shape == null && symbol.Tag is IRenderedShape renderedShape)
                shape = renderedShape.OriginalShape;

            return shape;
        }

        private IEnumerable<DiagramEditorDeleteCandidate> GetCandidates(IContext context, IDiagram diagram, string render, ICanvas canvas)
        {
            // A null diagram yields an empty sequence.
            if(diagram != null && !string.IsNullOrWhiteSpace(render))
            {
                foreach(var shape in diagram.GetShapes())
                {
                    // The origin key must exist before it is compared with symbols and passed on
                    // as the candidate's ShapeId.
                    shape.EnsureOriginKey();
                    if(!shape.IsDeletable())
                        continue;

                    // Shapes with no matching symbol on the canvas are skipped.
                    var symbol = canvas.Symbols.FirstOrDefault(sy => GetShape(sy) != null && WebApplication.Current.StorageContext.Method.CompareOriginKeys(shape, GetShape(sy)!));
                    if(symbol == null)
                        continue;

                    // Line symbols always end with continue, so a connector never reaches the
                    // structure-building branch below.
                    if(symbol is LinesSymbolBase lines)
                    {
                        if(shape.GetSourceShapes().Any(s => s.IsStructureBuilding()) && shape.GetTargetShapes().Any(s => s.IsStructureBuilding()))
                        {
                            if(!lines.IsLineWithCorners)
                                yield return new DiagramEditorDeleteCandidate(diagram, render, shape.OriginKey, GraphicUtility.ToPixel(new PointF((lines.StartPoint.X + lines.EndPoint.X) / 2, (lines.StartPoint.Y + lines.EndPoint.Y) / 2)));

                            if(lines.IsLineWithCorners)
                            {
                                // Each corner yields its own candidate, and all of them carry the
                                // same shape id.
                                foreach(var corner in lines.CornerPoints)
                                {
                                    yield return new DiagramEditorDeleteCandidate(diagram, render, shape.OriginKey, GraphicUtility.ToPixel(corner));
                                }
                            }
                        }

                        continue;
                    }

                    if(shape.IsStructureBuilding() && shape.Item is not null)
                    {
                        // Interface shapes always qualify. Other shapes qualify only when none of
                        // their linked diagrams, excluding association and release-cycle diagrams,
                        // is under release or visibility management or is an element container. If
                        // context or its behaviours are null, GetValueOrDefault(true) lets the
                        // check pass.
                        if(shape.IsInterfaceShape() || (context?.Behaviours?.ReleaseBehaviour.TryGet(r => shape.Item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().Where(d => r.IsUnderReleaseManagement(d) || r.IsUnderVisibilityManagement(d) || r.IsElementContainer(d)).IsEmpty())).GetValueOrDefault(true))
                        {
                            // This counts the neighbours whose own sources contain exactly one
                            // structure-building shape, and more than one of them on either side
                            // sets isManyToMany. The centre is position plus half the size, for
                            // example position (100,50) and size (40,20) give (120,60).
                            var sourceCandidates = shape.GetSourceShapes().Where(c => c.GetSourceShapes().Count(s =>  s.IsStructureBuilding()) == 1);
                            var targetCandidates = shape.GetTargetShapes().Where(c => c.GetSourceShapes().Count(s => s.IsStructureBuilding()) == 1);
                            yield return new DiagramEditorDeleteCandidate(diagram, render, shape.OriginKey, GraphicUtility.ToPixel(new PointF(symbol.Position.X + symbol.Size.Width / 2, symbol.Position.Y + symbol.Size.Height / 2)), sourceCandidates.Count() > 1 || targetCandidates.Count() > 1);
                        }
                    }
                }
            }
        }

        public class DiagramEditorDeleteCandidate
        {
            public string ConfirmText { get; private set; }

            public string DeleteText { get; private set; }

            /// <summary>
            /// ScriptIgnore keeps the object graph out of JavaScriptSerializer output, and
            /// DiagramId carries the diagram instead.
            /// </summary>
            [ScriptIgnore]
            public IDiagram Diagram { get; set; }

            public string DiagramId
            {
                get
                {
                    return Diagram?.OriginKey;
                }
                set
                {
                    // Setting the id replaces Diagram with whatever storage loads for that origin
                    // key.
                    Diagram = WebApplication.Current.StorageContext.Storage.LoadByOriginKey<IDiagram>(value);
                }
            }

            public bool IsCoronaDeletion { get; set; }

            public PointF Point { get; set; }

            public string Render { get; set; }

            [ScriptIgnore]
            public IShape? Shape { get; private set; }

            public string ShapeId 
            {
                get 
                {
                    return Shape?.OriginKey; 
                }
                set
                {
                    Shape = WebApplication.Current.StorageContext.Storage.LoadByOriginKey<IShape>(value);
                }
            }

            /// <summary>
            /// The empty constructor allows a candidate to be created without arguments, so its ids
            /// can be set afterwards.
            /// </summary>
            public DiagramEditorDeleteCandidate() { }

            public DiagramEditorDeleteCandidate(IDiagram diagram, string render, string shapeId, PointF point, bool isManyToMany = false) 
            {
                this.Diagram = diagram;
                this.Render = render;
                // The ShapeId setter reloads the shape from storage rather than reusing the
                // instance from the diagram.
                this.ShapeId = shapeId;
                this.Point = point;

                this.DeleteText = LocalizationHelpers.Localize("DiagramEditorDeleteText");
                // In the many-to-many case the edge warning goes on its own line above the normal
                // confirmation text.
                this.ConfirmText = isManyToMany ? $"{LocalizationHelpers.Localize("DiagramEditorConfirmTextEdgeWarning")}\n{LocalizationHelpers.Localize("DiagramEditorConfirmText")}" : LocalizationHelpers.Localize("DiagramEditorConfirmText");

                this.IsCoronaDeletion = false;
            }
        }
    }
}   
