/*
 * Builds the list of editing and navigation actions that a diagram editor offers for one selected
 * element. Each action is a DiagramEditorCandidate that serializes to strings and keys. The
 * constructor resolves the diagram, its read-only state and its orientation, and maps the
 * orientation to four screen directions. It then calls GetCandidates, which adds navigation
 * targets, lane reorder and lane replacement actions. For a selected structure-building shape it
 * also adds insert-between, append-successor, close-connection and move-path actions, found by
 * walking the method model's item-type connection rules and filtered by IsValidNewShape.
 * AddModellingCandidates fills neighbour counts and minimum ZIndex fields that
 * GetSuccessorCandidates and GetClosingPathCandidates read later, so that call order matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// All work happens in the constructor. After construction the instance is only read through
    /// Candidates, and the remaining members are helpers that append to one shared list.
    /// </summary>
    public class DiagramEditorCandidates
    {
        /// <summary>
        /// Stays null when the constructor exits early; Candidates turns that into an empty
        /// collection.
        /// </summary>
        private readonly IList<DiagramEditorCandidate> _candidates;
        private readonly IContext _context;
        /// <summary>
        /// Starts as the diagram loaded for the selection's context and version keys, then is
        /// replaced by the proxy's mapped diagram, which every later step uses.
        /// </summary>
        private readonly IDiagram _diagram;
        /// <summary>
        /// Taken once from the mapped diagram. IsValidNewShape uses it for the singleton check, so
        /// shapes added after construction are not seen.
        /// </summary>
        private readonly IEnumerable<IShape> _diagramShapes;
        /// <summary>
        /// These four directions are fixed in the constructor from the layout orientation and
        /// stamped on candidates so the client knows where to place each action around the selected
        /// shape.
        /// </summary>
        private readonly DiagramEditorCandidate.DiagramEditorDirection _goToDirection;
        private readonly DiagramEditorCandidate.DiagramEditorDirection _sourceDirection;
        private readonly DiagramEditorCandidate.DiagramEditorDirection _switchPathDirection;
        private readonly DiagramEditorCandidate.DiagramEditorDirection _targetDirection;
        /// <summary>
        /// Written by AddModellingCandidates and passed to the method model's inbound/outbound
        /// possibility checks in GetSuccessorCandidates and GetClosingPathCandidates; they keep the
        /// value 0 until AddModellingCandidates runs.
        /// </summary>
        private int _countOfSourceShapes;
        private int _countOfTargetShapes;
        /// <summary>
        /// Not set in the constructor but by the TryGetValue inside GetCandidates; when the
        /// diagram's type is unknown to the method, GetCandidates returns before any method that
        /// reads this field.
        /// </summary>
        private IDiagramType _diagramType;
        /// <summary>
        /// Lowest ZIndex among the neighbour shapes found two hops away; used to pick the single
        /// neighbour next to which insert-between candidates are offered. It is 0 when there are no
        /// such neighbours.
        /// </summary>
        private int _existingSourceShapesMinZIndex;
        private int _existingTargetShapesMinZIndex;

        /// <summary>
        /// Every early return leaves _candidates null. This happens for a null selection, an
        /// invalid context, or when no diagram (or mapped diagram) can be found. A null context
        /// does not stop it, because null?.IsValid == false is false.
        /// </summary>
        public DiagramEditorCandidates(string render, 
                                       PlaneInformation planeInformation, 
                                       FacetViewSelection selection, 
                                       CultureInfo requestCulture)
        {
            // With no selection, the candidate list stays null, and the Candidates property then
            // returns an empty collection.
            if (selection == null)
            {
                return;
            }

            // A blank render key falls back to the same layout key the candidate class uses as its
            // default, so the layout lookup and the candidates agree.
            if (string.IsNullOrWhiteSpace(render))
            {
                render = "VerticalProcess";
            }

            _context = selection.Token.Context;
            if (_context?.IsValid == false)
            {
                return;
            }

            // Rebuilds the selection with a null third argument before asking the controller for
            // the diagram, so the lookup goes by context, variant and version keys rather than the
            // selected element.
            _diagram = DiagramController.GetDiagram(new FacetViewSelection(selection.Token, selection.ContextKey, null, selection.VariantKey, selection.VersionKey));
            if (_diagram == null)
            {
                return;
            }

            // Read-only state is asked of the data source for the proxy of the originally loaded
            // diagram, before _diagram is swapped for the mapped diagram on the next line.
            var proxy = ProxyBase.Get(_context, _diagram as IEntity);
            var readOnly = selection.Token.FacetView.DataSource.IsReadOnly(selection.Token, proxy);
            _diagram = proxy.GetMappedDiagram();
            if (_diagram == null)
            {
                return;
            }

            _diagramShapes = _diagram.GetShapes();

            var layout = selection.Token.Context.LayoutConfig.FindLayout(_diagram, render);
            // Orientation comes from the layouter's provider first, then the renderer's, and
            // defaults to vertical when neither the layout nor any provider exists.
            var orientation = layout?.Layouter?.Providers?.OrientationProvider?.GetOrientation(_diagram) ??
                              layout?.Renderer?.Providers?.OrientationProvider?.GetOrientation(_diagram) ?? Orientation.Vertical;
            var isVertical = orientation.Equals(Orientation.Vertical);
            // Example: vertical gives source Up, target Down, go-to Right and switch-path Left;
            // horizontal gives Left, Right, Down and Up respectively.
            _sourceDirection = isVertical ? DiagramEditorCandidate.DiagramEditorDirection.Up : DiagramEditorCandidate.DiagramEditorDirection.Left;
            _targetDirection = isVertical ? DiagramEditorCandidate.DiagramEditorDirection.Down : DiagramEditorCandidate.DiagramEditorDirection.Right;
            _goToDirection = isVertical ? DiagramEditorCandidate.DiagramEditorDirection.Right : DiagramEditorCandidate.DiagramEditorDirection.Down;
            _switchPathDirection = isVertical
                                       ? DiagramEditorCandidate.DiagramEditorDirection.Left
                                       : DiagramEditorCandidate.DiagramEditorDirection.Up;
            // Materialized with ToList so later reads of Candidates never re-run the candidate
            // queries.
            _candidates = GetCandidates(render, planeInformation, selection, readOnly, requestCulture, isVertical).ToList();
        }

        /// <summary>
        /// Each access wraps the list in a new read-only view; callers cannot add or remove
        /// entries.
        /// </summary>
        public ReadOnlyCollection<DiagramEditorCandidate> Candidates => new ReadOnlyCollection<DiagramEditorCandidate>(_candidates ?? new List<DiagramEditorCandidate>());

        /// <summary>
        /// Decides whether a shape of the given type may be offered as a new element. It rejects
        /// the shape when the user's roles deny its element type, when no diagram mapping links the
        /// item type, diagram type and shape type, or when the mapping's shape reference is not
        /// structure-building or not available in modelling. A singleton shape is also rejected if
        /// the diagram already holds a shape of that type.
        /// </summary>
        private static bool IsValidNewShape(IEnumerable<IShape> diagramShapes, 
                                            IDiagramType diagramType, 
                                            IShapeType shapeType,
                                            IItemType itemType, 
                                            FacetViewSelection selection)
        {
            // Collects the facet's element types that have at least one mapping naming this item
            // type; the role check only applies when exactly one such element type exists.
            IEnumerable<ElementType> elementType = selection.Facet.Type.OrderedElementTypes.Where(e => e.OrderedMappings.Where(m => m.EntityTypeString == itemType.Name)
                                                                                                        .IsNotEmpty());
            if (elementType.One())
            {
                if (!elementType.First().IsValidByRoles(selection.Token))
                {
                    // A role failure is overridden only when the ArchitecturalPermissionsFeature
                    // is active and the element type is architectural; otherwise the shape is
                    // rejected.
                    if (!selection.Token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature") ||
                        !elementType.First().IsArchitectural)
                    {
                        return false;
                    }
                }
            }

            ShapeRef shapeRef;
            // Both lookups must succeed: the item type must map to this diagram type, and that
            // mapping must list the shape type's key.
            if (!itemType.DiagramMappings.TryGetValue(diagramType.Name, out DiagramMapping diagramTypeDiagramMapping) ||
                !diagramTypeDiagramMapping.Shapes.TryGetValue(shapeType.Key, out shapeRef))
            {
                return false;
            }

            // A null shape reference counts as false for all three flags, which makes the shape
            // invalid.
            var isSingleton = shapeRef?.IsSingleton ?? false;
            var isStructureBuilding = shapeRef?.IsStructureBuilding ?? false;
            var availableInModelling = shapeRef?.IsAvailableInModelling ?? false;
            // Example: a singleton shape type already present once on the diagram fails the first
            // clause, even when it is structure-building and available in modelling.
            return (!isSingleton || diagramShapes.Where(s => s.Type == shapeType.Name).IsEmpty()) &&
                   isStructureBuilding &&
                   availableInModelling;
        }

        /// <summary>
        /// Adds at most one go-to-diagram candidate for the selected item. The target is
        /// navigationEntity when given; otherwise it is the selected item, provided the item is in
        /// another facet or is a hierarchical child type of the current facet. The method then
        /// checks that the target is reachable through a facet view the user can access, and skips
        /// it if a candidate with the same navigate id exists.
        /// </summary>
        private void AddDiagramIcons(FacetViewSelection selection, 
                                     IEntity navigationEntity, 
                                     List<DiagramEditorCandidate> candidates, 
                                     CultureInfo culture, 
                                     string layoutKey, 
                                     IItem selectedItem)
        {
            if (selectedItem == null)
            {
                return;
            }

            IEntity candidateEntity = null;
            if (navigationEntity != null)
            {
                candidateEntity = navigationEntity;
            }
            else
            {
                Facet currentFacet = selection.Token.Context.Rules.DetermineFacet(selectedItem);
                // When the item belongs to the current facet it is only a navigation target if its
                // type is a child primary type of one of the facet's hierarchical relation types.
                if (selection.Facet == currentFacet)
                {
                    if (selection.Facet.Type.OrderedHierarchicalElementRelationTypes.Select(rt => rt.ChildPrimaryType)
                                 .Contains(selectedItem.Type))
                    {
                        candidateEntity = selectedItem;
                    }
                }
                else
                {
                    candidateEntity = selectedItem;
                }
            }

            if (candidateEntity == null)
            {
                return;
            }

            // The non-short-circuit & evaluates the call first, so isValidEntity is already set
            // when it is read. The method returns only when the entity is found but not
            // accessible; an entity that is not found falls through.
            if (!IsElementAccessible(selection.Token,
                                     candidateEntity,
                                     out bool isValidEntity) & isValidEntity)
            {
                return;
            }

            // The facet for the target is derived from the entity itself, not from the current
            // selection, so navigation may cross facets.
            Facet targetChildFacet = selection.Token.Context.Rules.DetermineFacet(candidateEntity);

            if (targetChildFacet == null)
            {
                return;
            }

            // A token for the target facet's default facet view is used for the second
            // accessibility check. As before, an entity that is found but not accessible ends the
            // method, while an entity that is not found leads to the fallbacks below.
            ContextToken targetChildToken = ContextToken.CreateContextToken(targetChildFacet, selection.Token.Context, null, null, targetChildFacet.DefaultFacetView);

            //check if candidate can be accessed by current user - (currently the version)
            if (!IsElementAccessible(targetChildToken,
                                     candidateEntity,
                                     out isValidEntity) & isValidEntity)
            {
                return;
            }

            // try for linked diagram with type's default view - can be either for version or ccnv-master 
            targetChildToken = ContextToken.CreateContextToken(targetChildFacet, selection.Token.Context, null, null, targetChildFacet.Type.DefaultView);
            // isValidEntity here is the result of the default-facet-view check. Only when the
            // entity was not found there does the method try the facet type's orphans view;
            // otherwise the token built for the type's default view is kept.
            if (!isValidEntity)
            {
                // Without an orphans view there is no further view to try, so no candidate is
                // added.
                if (targetChildFacet.Type.OrphansView == null)
                {
                    return;
                }

                // as fallback - try for linked diagram with type's orphan view - can be either for version or ccnv-master 
                targetChildToken = ContextToken.CreateContextToken(targetChildFacet, selection.Token.Context, null, null, targetChildFacet.Type.OrphansView);
                // Same found-but-inaccessible rule as above, now with the orphans view token.
                if (!IsElementAccessible(targetChildToken,
                                         candidateEntity,
                                         out isValidEntity) & isValidEntity)
                {
                    return;
                }

                // if no type's orphan view for diagram found - try with view defined for parent facet - search backwards in facet path
                FacetView parentFacetView = targetChildToken.Context.RuleSet.GetParentFacetView(targetChildToken.Context,
                                                                                                targetChildToken.FacetView);
                // Whenever the rule set yields a parent facet view for the orphans view, that view
                // replaces the orphans view in the final token, whether or not the entity was
                // found under the orphans view.
                if (parentFacetView != null)
                {
                    targetChildToken = ContextToken.CreateContextToken(targetChildFacet, selection.Token.Context, null, null, parentFacetView);
                }
            }

            // The selection carried by the candidate points at the target entity under the chosen
            // token, not at the diagram being edited.
            selection = new FacetViewSelection(targetChildToken, candidateEntity.OriginKey);

            // Uses the target's name in the request culture and falls back to the selected item's
            // name when the target has none, for example when the target is a linked diagram
            // without its own name.
            var candidateName = StorageUtility.GetAttributeValue<string>(candidateEntity, "AT_NAME", culture);
            if (string.IsNullOrWhiteSpace(candidateName))
            {
                candidateName = StorageUtility.GetAttributeValue<string>(selectedItem, "AT_NAME", culture);
            }

            // Deduplicates by navigate id so the same target diagram is offered once even if
            // several paths reach it.
            if (candidates.Find(c => c.NavigateDiagramId == candidateEntity.OriginKey) == null)
            {
                candidates.Add(new DiagramEditorCandidate(selection,
                                                          layoutKey,
                                                          _goToDirection,
                                                          string.Format(LocalizationHelpers.Localize("GoToDiagram"),
                                                                        candidateName),
                                                          "~/Images/ico_gotodiagram.png",
                                                          candidateEntity.EnsureOriginKey().OriginKey));
            }
        }

        /// <summary>
        /// Adds insert and connect candidates around a selected shape. It first exits when the
        /// layout is missing, navigation or modelling is disabled, the diagram or container is a
        /// read-only variant or version collection, or the shape's item type is unknown. It then
        /// records the neighbour counts and ZIndex minimums in fields and adds, in order:
        /// insert-between on the source side, insert-between on the target side, new successors and
        /// closing connections.
        /// </summary>
        private void AddModellingCandidates(string layoutKey,
                                            FacetViewSelection selection,
                                            CultureInfo requestCulture,
                                            List<DiagramEditorCandidate> candidates,
                                            IShape selectedShape)
        {
            if (selectedShape == null)
            {
                return;
            }

            Layout layout = selection.Token.Context.LayoutConfig.FindLayout(_diagram, layoutKey);

            if (layout == null)
            {
                return;
            }

            // Navigation disabled on the layout also suppresses modelling candidates here.
            if (layout.NavigationDisabled)
            {
                return;
            }

            // The facet view's NavigationDisabled setting counts only when it parses as a boolean;
            // a missing or unparsable value leaves modelling enabled.
            var facetViewSettings = selection.Token.FacetView.Settings;
            KeyValueSetting keyValueSetting = facetViewSettings.Find(s => s.Name.Equals("NavigationDisabled"));
            if (bool.TryParse(keyValueSetting?.Value, out var navigationDisabled))
            {
                if (navigationDisabled)
                {
                    return;
                }
            }

            ReadOnlyCollectionContext readOnlyCollectionContext = _diagram.GetReadOnlyCollectionContext();
            if (readOnlyCollectionContext == ReadOnlyCollectionContext.Variant || readOnlyCollectionContext == ReadOnlyCollectionContext.Version)
            {
                return;
            }
            // The container proxy is looked up by version key when present, otherwise by context
            // key, and its collection must not be read-only.
            var containerProxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (layout.ModellingDisabled || selection.Token.FacetView.DataSource.IsReadOnlyCollection(selection.Token, containerProxy))
            {
                return;
            }

            if (!_context.Method.ItemTypes.TryGetValue(selectedShape.Item.Type, out IItemType itemType))
            {
                return;
            }

            // For each shape returned by GetSourceShapes of the selected shape, takes the first
            // shape returned by that shape's own GetSourceShapes, i.e. two hops away, and keeps
            // only structure-building ones. The targets side below is built the same way through
            // GetTargetShapes.
            var successors = selectedShape.GetSourceShapes()
                                          .Select(c => c.GetSourceShapes().FirstOrDefault())
                                          .Where(s => s != null && _context.Method.IsStructureBuildingShape(s))
                                          .ToList();

            _countOfSourceShapes = successors.Count;
            // Min would throw on an empty list, so zero neighbours yields 0. Example: neighbours
            // with ZIndex 3 and 1 give a count of 2 and a minimum of 1.
            _existingSourceShapesMinZIndex = _countOfSourceShapes == 0 ? 0 : successors.Min(s1 => s1.ZIndex);

            var predecessors = selectedShape.GetTargetShapes()
                                            .Select(c => c.GetTargetShapes().FirstOrDefault())
                                            .Where(s => s != null && _context.Method.IsStructureBuildingShape(s))
                                            .ToList();

            _countOfTargetShapes = predecessors.Count;
            _existingTargetShapesMinZIndex = _countOfTargetShapes == 0 ? 0 : predecessors.Min(s1 => s1.ZIndex);

            // Only the neighbour with the lowest ZIndex is used, so at most one insert-between set
            // is built per side.
            IShape existingSourceShape = successors.Find(s => s.ZIndex == _existingSourceShapesMinZIndex);
            if (existingSourceShape != null)
            {
                // The neighbour is the source and the selected shape the target here, with the
                // source direction and Predictable set to Target.
                foreach (DiagramEditorCandidate possibleItem in GetPossibleItemsBetween(_diagramShapes,
                                                                                        _diagram,
                                                                                        _diagramType,
                                                                                        layoutKey,
                                                                                        existingSourceShape,
                                                                                        selectedShape,
                                                                                        _sourceDirection,
                                                                                        DiagramEditorCandidate.PredictableShape.Target,
                                                                                        selection,
                                                                                        requestCulture))
                {
                    candidates.Add(possibleItem);
                }
            }

            // On this side the selected shape is the source and the neighbour the target, with the
            // target direction and Predictable set to Source.
            IShape existingTargetShape = predecessors.Find(s => s.ZIndex == _existingTargetShapesMinZIndex);
            if (existingTargetShape != null)
            {
                foreach (DiagramEditorCandidate possibleItem in GetPossibleItemsBetween(_diagramShapes,
                                                                                        _diagram,
                                                                                        _diagramType,
                                                                                        layoutKey,
                                                                                        selectedShape,
                                                                                        existingTargetShape,
                                                                                        _targetDirection,
                                                                                        DiagramEditorCandidate.PredictableShape.Source,
                                                                                        selection,
                                                                                        requestCulture))
                {
                    // A target-side candidate is kept when the method model says no more outbound
                    // connections are possible from the selected shape, or when no target-side
                    // neighbour already has the item type of the candidate's shape type.
                    if (!_context.Method.AreOutboundConnectionsPossible(selectedShape, _countOfTargetShapes, _countOfSourceShapes) ||
                        predecessors.Where(s =>
                                                   s.Item.Type ==
                                                   _context.Method.FindItemType(possibleItem.ShapeType).Name)
                                    .IsEmpty())
                    {
                        candidates.Add(possibleItem);
                    }
                }
            }

            // Receives the list built so far so it can skip shape types already offered in the
            // target direction.
            foreach (DiagramEditorCandidate possibleItem in GetSuccessorCandidates(selection,
                                                                                   layoutKey,
                                                                                   candidates,
                                                                                   selectedShape,
                                                                                   itemType,
                                                                                   requestCulture))
            {
                candidates.Add(possibleItem);
            }

            // Runs last and uses the counts set above to decide whether inbound connections can
            // still be added.
            foreach (DiagramEditorCandidate possibleItem in GetClosingPathCandidates(selection,
                                                                                     layoutKey,
                                                                                     selectedShape,
                                                                                     itemType,
                                                                                     requestCulture))
            {
                candidates.Add(possibleItem);
            }
        }

        /// <summary>
        /// Offers a single move-path candidate that swaps the selected shape with its nearest
        /// sibling of lower ZIndex. Siblings are the other structure-building targets of its one
        /// structure-building source, or, when it has no such source, the other structure-building
        /// roots of the diagram. With two or more structure-building sources nothing is offered.
        /// </summary>
        private void AddMovePathCandidates(FacetViewSelection selection,
                                           List<DiagramEditorCandidate> candidates,
                                           IShape selectedShape)
        {
            if (selectedShape == null)
            {
                return;
            }

            // Diagrams whose read-only context attribute is Version or Variant get no move-path
            // candidate.
            if (_diagram.GetAttributeValue<ReadOnlyContext>("application/x-attribute.readonly-context")
                        .In(ReadOnlyContext.Version, ReadOnlyContext.Variant))
            {
                return;
            }

            // Deferred query; sources is enumerated again by One, First and IsEmpty below.
            var sources = selectedShape.GetConnectedSourceShapes()
                                       .Where(x => x.IsStructureBuilding());
            IEnumerable<IShape> siblings = Enumerable.Empty<IShape>();

            if (sources.One())
            {
                var source = sources.First();
                siblings = source.GetConnectedTargetShapes()
                                 .Where(x => x.IsStructureBuilding() && !x.Equals(selectedShape));
            }
            else if (sources.IsEmpty())
            {
                // Root case: a sibling is any structure-building shape none of whose connected
                // sources is structure-building.
                siblings = selectedShape.Diagram.GetShapes()
                                        .Where(x => x.IsStructureBuilding() && x.GetConnectedSourceShapes().All(y => !y.IsStructureBuilding()) && !x.Equals(selectedShape));
            }

            if (siblings.IsEmpty())
            {
                return;
            }

            // When the selected shape shares a ZIndex with a sibling, or two siblings share one,
            // the diagram renumbers structure ZIndices so the nearest-lower search below has
            // distinct values. siblings is re-enumerated afterwards.
            if (selectedShape.ZIndex.In(siblings.Select(x => x.ZIndex)) || siblings.Any(x => siblings.Count(y => y.ZIndex == x.ZIndex) > 1))
            {
                selectedShape.Diagram.UpdateStructureZIndices();
            }

            // Siblings with a ZIndex equal to or above the selected shape count as int.MaxValue.
            // Example: selected 5 and siblings 2, 4 and 7 give deltas 3, 1 and MaxValue, so the
            // minimum is 1 and the sibling with ZIndex 4 is chosen. If every sibling is above, no
            // sibling matches on the next line.
            int minDelta = siblings.Min(x => (selectedShape.ZIndex - x.ZIndex) > 0 ? (selectedShape.ZIndex - x.ZIndex) : int.MaxValue);
            IShape newSuccessor = siblings.FirstOrDefault(x => (selectedShape.ZIndex - x.ZIndex) == minDelta);

            // The selected shape and its chosen sibling become the candidate's source and target
            // shapes.
            if (newSuccessor != null && !newSuccessor.Equals(selectedShape))
            {
                candidates.Add(new DiagramEditorCandidate(selection,
                                                          _switchPathDirection,
                                                          LocalizationHelpers.Localize("MovePathLeft"),
                                                          "~/Images/ico_arrow_left.png",
                                                          selectedShape,
                                                          newSuccessor));
            }
        }

        /// <summary>
        /// Finds the diagram to navigate to from the selected item and hands it to AddDiagramIcons,
        /// which also runs when none is found and may then fall back to the item itself.
        /// </summary>
        private void AddNavigationCandidateChildDiagram(string render,
                                                        FacetViewSelection selection,
                                                        CultureInfo requestCulture,
                                                        List<DiagramEditorCandidate> candidates,
                                                        IShape selectedShape,
                                                        IItem selectedItem)
        {
            if (selectedItem == null)
            {
                return;
            }

            // Same NavigationDisabled setting rule as for modelling: only a parsable true value
            // stops navigation.
            var settings = selection.Token.FacetView.Settings;
            KeyValueSetting keyValueSetting = settings.Find(s => s.Name.Equals("NavigationDisabled"));
            if (bool.TryParse(keyValueSetting?.Value, out var navigationDisabled))
            {
                if (navigationDisabled)
                {
                    return;
                }
            }

            IEntity entity = null;
            // The shape's own navigation diagram, resolved for the current role, context and user,
            // takes precedence over anything derived from the item.
            entity = selectedShape?.GetNavigationDiagram(WebApplication.CurrentRole, selection.Token.Context, selection.Token.User);
            if (entity == null)
            {
                // Items under release management navigate to their version entity; other items go
                // to their first linked diagram that is neither a release-cycle nor an association
                // diagram.
                var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
                if (releaseBehaviour.IsUnderReleaseManagement(selectedItem))
                {
                    entity = releaseBehaviour.GetVersionEntity(selectedItem, WebApplication.CurrentRole, selection.Token.User);
                }
                else // route to the child diagram 
                {
                    entity = selectedItem.GetLinkedDiagrams()
                                         .ExcludeReleaseCycleDiagrams()
                                         .ExcludeAssociationDiagrams()
                                         .FirstOrDefault();
                }
            }

            AddDiagramIcons(selection,
                            entity,
                            candidates,
                            requestCulture,
                            render,
                            selectedItem);
        }

        /// <summary>
        /// When the selection is itself a diagram, adds a go-to candidate for it and returns true
        /// so HandleNavigation skips the child-diagram search; returns false for a null diagram.
        /// </summary>
        private bool AddNavigationCandidateForSelectedDiagram(string render,
                                                              FacetViewSelection selection,
                                                              CultureInfo requestCulture,
                                                              List<DiagramEditorCandidate> candidates,
                                                              IDiagram selectedDiagram)
        {
            if (selectedDiagram == null)
            {
                return false;
            }

            // The candidate's selection keeps the current token but points its context key at the
            // selected diagram.
            var selectionObj = new FacetViewSelection(selection.Token, selectedDiagram.OriginKey);
            candidates.Add(new DiagramEditorCandidate(selectionObj,
                                                      render,
                                                      _goToDirection,
                                                      string.Format(LocalizationHelpers.Localize("GoToDiagram"),
                                                                    StorageUtility.GetAttributeValue(selectedDiagram,
                                                                                                     "AT_NAME",
                                                                                                     requestCulture)),
                                                      "~/Images/ico_gotodiagram.png",
                                                      selectedDiagram.OriginKey));
            return true;
        }

        /// <summary>
        /// Adds one lane-edit candidate when the layout detects lanes, the plane information lists
        /// shapes on the lane and names a header type, a matching LaneEdit dialog view exists, and
        /// the data source returns a proxy for the selection. Any missing piece silently adds
        /// nothing.
        /// </summary>
        private void AddReplaceLaneRelevantEntityCandidates(string layoutKey,
                                                            FacetViewSelection selection,
                                                            List<DiagramEditorCandidate> candidates,
                                                            PlaneInformation planeInformation,
                                                            bool isVertical)
        {
            if (string.IsNullOrEmpty(layoutKey))
            {
                return;
            }

            if (selection == null)
            {
                return;
            }

            if (!IsLaneLayout(layoutKey, selection.Token.Context))
            {
                return;
            }

            if (planeInformation == null)
            {
                return;
            }

            if (planeInformation.ShapeKeysOnLane == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(planeInformation.PlaneHeaderType))
            {
                return;
            }

            string replaceLaneRelevantEntityDialogKey = DetermineReplaceLaneRelevantEntityDialog(layoutKey,
                                                                                                 selection.Token.Context,
                                                                                                 planeInformation);
            if (string.IsNullOrEmpty(replaceLaneRelevantEntityDialogKey))
            {
                return;
            }

            // The proxy supplies the name shown after the localized dialog label, e.g. "label:
            // name".
            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return;
            }

            // Placed below the lane in vertical layouts and to its right in horizontal ones; the
            // candidate carries the dialog view key and the lane's shape keys.
            candidates.Add(new DiagramEditorCandidate(selection,
                                                      layoutKey,
                                                      isVertical
                                                          ? DiagramEditorCandidate.DiagramEditorDirection.Down
                                                          : DiagramEditorCandidate.DiagramEditorDirection.Right,
                                                      LocalizationHelpers.Localize("UI_Dialog_LaneEdit") + ": " + proxy.Name,
                                                      "~/Images/ico_replaceswimlane.png",
                                                      replaceLaneRelevantEntityDialogKey,
                                                      planeInformation.ShapeKeysOnLane));
        }

        /// <summary>
        /// Offers move-earlier and move-later candidates for a pool plane in a layout whose lane
        /// detection allows sorting. The order used is the one stored on the diagram when it
        /// matches the current plane header ids; otherwise the current header ids are used.
        /// </summary>
        private void AddSwitchLaneOrderCandidates(string layoutKey,
                                                  PlaneInformation planeInformation,
                                                  FacetViewSelection selection,
                                                  List<DiagramEditorCandidate> candidates,
                                                  bool isVertical)
        {
            if (string.IsNullOrEmpty(layoutKey))
            {
                return;
            }

            if (selection == null)
            {
                return;
            }

            if (planeInformation == null)
            {
                return;
            }

            if (!IsPlaneOrderingSupported(layoutKey, selection.Token.Context))
            {
                return;
            }

            // Only the two pool plane types support reordering; other plane types get no
            // candidates.
            if (!planeInformation.PlaneType.In(PlaneTypes.PoolPlane, PlaneTypes.ChoreographyPoolPlaneInfo))
            {
                return;
            }

            if (planeInformation.PlaneHeaderIds == null)
            {
                return;
            }

            var planeHeaderIds = planeInformation.PlaneHeaderIds;
            if (planeHeaderIds.Count == 0)
            {
                return;
            }

            var selectedProxy = selection.FacetView.DataSource.GetProxy(selection);

            // The attribute type holding the stored lane order depends on the layout key.
            var planeOrderAttributeType = RenderingUtility.GetPlaneOrderAttributeType(layoutKey);

            // Reads the stored order as a list of origin keys, parsed from the diagram attribute
            // in the invariant culture.
            var maintainedOrderedKeys = RelatedEntitiesContext.GetOriginKeys(_diagram.GetAttributeValue<string>(planeOrderAttributeType, CultureInfo.InvariantCulture))
                                                              .ToList();
            // A stored order that differs in length or sequence from the current header ids is
            // discarded. If it had entries, it is also cleared on the diagram, a side effect of
            // building candidates.
            if (!IsPlaneOrderConsistent(maintainedOrderedKeys, planeHeaderIds))
            {
                if (maintainedOrderedKeys.Count > 0)
                {
                    _diagram.SetAttributeValue(planeOrderAttributeType, CultureInfo.InvariantCulture, null);
                }

                // After this line the two lists have the same count, so the index bounds below may
                // use either.
                maintainedOrderedKeys = planeHeaderIds;
            }

            // A single lane cannot be moved.
            if (maintainedOrderedKeys.One())
            {
                return;
            }

            // Normally the selected proxy's origin key is searched; when SelectionKey equals the
            // fixed key shown, SelectionKey itself is searched instead. A key not in the order
            // list yields no candidates.
            var selectedIndex = maintainedOrderedKeys.IndexOf(selection.SelectionKey != "00002222-4444-6666-8888-AAAACCCCFFFF"
                                                                  ? selectedProxy.OriginKey
                                                                  : selection.SelectionKey);
            if (selectedIndex == -1)
            {
                return;
            }

            // Example with order [a, b, c]: a gets only move-later, b gets both move-earlier and
            // move-later, c gets only move-earlier. Vertical layouts move left/right, horizontal
            // ones up/down.
            if (selectedIndex == 0) //is first
            {
                candidates.Add(new DiagramEditorCandidate(selection,
                                                          layoutKey,
                                                          isVertical
                                                              ? DiagramEditorCandidate.DiagramEditorDirection.Right
                                                              : DiagramEditorCandidate.DiagramEditorDirection.Down,
                                                          LocalizationHelpers.Localize(isVertical ? "MoveLaneRight" : "MoveLaneDown"),
                                                          isVertical ? "~/Images/ico_arrow_right.png" : "~/Images/ico_arrow_down.png",
                                                          maintainedOrderedKeys));
            }
            else if (selectedIndex < planeHeaderIds.Count - 1) //is not first and not last
            {
                // Middle lanes get two candidates, both carrying the full current order so the
                // client can compute the swap.
                candidates.Add(new DiagramEditorCandidate(selection,
                                                          layoutKey,
                                                          isVertical
                                                              ? DiagramEditorCandidate.DiagramEditorDirection.Left
                                                              : DiagramEditorCandidate.DiagramEditorDirection.Up,
                                                          LocalizationHelpers.Localize(isVertical ? "MoveLaneLeft" : "MoveLaneUp"),
                                                          isVertical ? "~/Images/ico_arrow_left.png" : "~/Images/ico_arrow_up.png",
                                                          maintainedOrderedKeys));
                candidates.Add(new DiagramEditorCandidate(selection,
                                                          layoutKey,
                                                          isVertical
                                                              ? DiagramEditorCandidate.DiagramEditorDirection.Right
                                                              : DiagramEditorCandidate.DiagramEditorDirection.Down,
                                                          LocalizationHelpers.Localize(isVertical ? "MoveLaneRight" : "MoveLaneDown"),
                                                          isVertical ? "~/Images/ico_arrow_right.png" : "~/Images/ico_arrow_down.png",
                                                          maintainedOrderedKeys));
            }
            else if (selectedIndex == maintainedOrderedKeys.Count - 1) //is last
            {
                // The last lane can only move earlier.
                candidates.Add(new DiagramEditorCandidate(selection,
                                                          layoutKey,
                                                          isVertical
                                                              ? DiagramEditorCandidate.DiagramEditorDirection.Left
                                                              : DiagramEditorCandidate.DiagramEditorDirection.Up,
                                                          LocalizationHelpers.Localize(isVertical ? "MoveLaneLeft" : "MoveLaneUp"),
                                                          isVertical ? "~/Images/ico_arrow_left.png" : "~/Images/ico_arrow_up.png",
                                                          maintainedOrderedKeys));
            }
        }

        /// <summary>
        /// Returns the key of a facet view named "LaneEdit" followed by the lane header's element
        /// type name in the "Versions" facet type, e.g. "LaneEditRole" for an element type named
        /// Role. It returns null when any input is missing or no such view exists.
        /// </summary>
        private string DetermineReplaceLaneRelevantEntityDialog(string layoutKey,
                                                                IContext context,
                                                                PlaneInformation planeInformation)
        {
            if (string.IsNullOrEmpty(layoutKey))
            {
                return null;
            }

            if (context == null)
            {
                return null;
            }

            if (planeInformation == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(planeInformation.PlaneHeaderType))
            {
                return null;
            }

            ElementType laneHeaderElementType = context.RuleSet.GetElementType(planeInformation.PlaneHeaderType);
            if (laneHeaderElementType == null)
            {
                return null;
            }

            if (context.RuleSet.FacetTypes.TryGetValue("Versions", out FacetType facetType) &&
                facetType.FacetViews.TryGetValue("LaneEdit" + laneHeaderElementType.Name, out FacetView facetView))
            {
                return facetView.Key;
            }

            return null;
        }

        /// <summary>
        /// Runs the candidate steps in a fixed order. It returns early with what it has so far when
        /// the diagram type is unknown or the diagram's threshold is reached, when a
        /// non-administrator may not insert, when the diagram is read-only, or when the selection
        /// is not a structure-building shape. Navigation and modelling candidates are built only
        /// for the default body plane; lane candidates for any plane.
        /// </summary>
        private IEnumerable<DiagramEditorCandidate> GetCandidates(string render,
                                                                  PlaneInformation planeInformation,
                                                                  FacetViewSelection selection,
                                                                  bool isReadOnly,
                                                                  CultureInfo requestCulture,
                                                                  bool isVertical)
        {
            var candidates = new List<DiagramEditorCandidate>();

            // Besides guarding, this TryGetValue assigns _diagramType, which every later step
            // reads.
            if (selection == null || _diagram == null ||
                !_context.Method.DiagramTypes.TryGetValue(_diagram.Type, out _diagramType) ||
                _diagram.DiagramMaximumThresholdReached())
            {
                return candidates;
            }

            //handle navigation candidates
            if (planeInformation.PlaneType == PlaneTypes.DefaultBody) //no candidates in hierarchy planes
            {
                // HandleNavigation appends to the list and returns the same list instance.
                candidates = HandleNavigation(selection, render, requestCulture, candidates);
            }

            //stop adding modelling candidates if user isn't a memeber of TenantAdmin role and stateModelling is deactivated
            //and allow modelling by default if state modelling is not defined.
            if (!selection.Token.User.IsInRole(Role.Administrator)
                    && _context.Method.GetAttributeTypeRef(_diagram, "ATX_EDITOR_CAN_INSERT") != null
                    && !_diagram.GetAttributeValue<bool>("ATX_EDITOR_CAN_INSERT", CultureInfo.InvariantCulture))
            {
                // Insertion is blocked only when the diagram type defines ATX_EDITOR_CAN_INSERT
                // and the value is false; administrators and diagrams without the attribute type
                // keep modelling.
                return candidates;
            }

            // Read-only diagrams keep the navigation candidates already added but get no editing
            // candidates.
            if (isReadOnly)
            {
                return candidates;
            }

            //swap swimlane order if it's a swimlane diagram and uses swimlane ordering 
            AddSwitchLaneOrderCandidates(render, planeInformation, selection, candidates, isVertical);

            //replace planeheader element
            AddReplaceLaneRelevantEntityCandidates(render, selection, candidates, planeInformation, isVertical);

            //gets the object shape whose OriginKey is same as that of selectedItemKey
            IShape selectedShape = _context.Storage.LoadByOriginKey<IShape>(selection.SelectionKey);

            // Lane candidates may already be in the list, so this and the next exit return it
            // rather than an empty list.
            if (selectedShape == null)
            {
                return candidates;
            }

            if (!selectedShape.IsStructureBuilding())
            {
                return candidates;
            }

            // Modelling must run before move-path: it sets the neighbour fields that its own
            // successor and closing-path steps rely on.
            if (planeInformation.PlaneType == PlaneTypes.DefaultBody)
            {
                AddModellingCandidates(render,
                                       selection,
                                       requestCulture,
                                       candidates,
                                       selectedShape);
                AddMovePathCandidates(selection,
                                      candidates,
                                      selectedShape);
            }

            return candidates;
        }

        /// <summary>
        /// Offers connections from existing diagram shapes into the selected shape. An item type
        /// counts as a connection when it lists the selected item type as a target, and an input
        /// item type when it lists that connection as a target. Every existing shape of an input
        /// item type's diagram shapes that is not the selected shape and not already connected to
        /// it yields a child candidate. All children are returned in one grouped candidate.
        /// </summary>
        private IEnumerable<DiagramEditorCandidate> GetClosingPathCandidates(FacetViewSelection selection,
                                                                             string render,
                                                                             IShape selectedShape,
                                                                             IItemType itemType,
                                                                             CultureInfo requestCulture)
        {
            var closingCandidates = new List<DiagramEditorCandidate>();
            // The method model decides, from the neighbour counts set in AddModellingCandidates,
            // whether the selected shape may receive another inbound connection.
            if (_context.Method.AreInboundConnectionsPossible(selectedShape, _countOfTargetShapes, _countOfSourceShapes))
            {
                // Existing structure-building shapes that may still have outbound connections
                // (passing -1 for both counts) are grouped by shape type name for lookup by shape
                // type.
                Dictionary<string, IGrouping<string, IShape>> structureElementsAtCurrentDiagram = _diagram.GetShapes()
                                                                                                          .Where(s => s.IsStructureBuilding() && _context.Method.AreOutboundConnectionsPossible(s, -1, -1))
                                                                                                          .EnsureOriginKey()
                                                                                                          .GroupBy(s => s.Type)
                                                                                                          .ToDictionary(g => g.Key);

                foreach (IItemType possibleSourceConnection in _context.Method.ItemTypes.Values
                                                                       .Where(c =>
                                                                                  c.TargetItemTypes.ContainsKey(itemType.Name)))
                {
                    foreach (IItemType inputItemType in _context.Method.ItemTypes.Values
                                                                .Where(c =>
                                                                           c.TargetItemTypes.ContainsKey(possibleSourceConnection.Name)))
                    {
                        // The join keeps only shape types that also belong to the diagram type,
                        // and yields the diagram type's instance for each name.
                        foreach (IShapeType shapeType in inputItemType.ShapeTypes.Values
                                                                      .Join(_diagramType.ShapeTypes.Values,
                                                                            outer => outer.Name,
                                                                            inner => inner.Name,
                                                                            (_, outer) => outer))
                        {
                            if (structureElementsAtCurrentDiagram.ContainsKey(shapeType.Name))
                            {
                                foreach (IShape existingShape in structureElementsAtCurrentDiagram[shapeType.Name])
                                {
                                    // Compares origin keys rather than references, so another
                                    // loaded instance of the selected shape is also skipped.
                                    if (!_context.Method.CompareOriginKeys(existingShape, selectedShape) && !selectedShape.IsConnected(existingShape))
                                    {
                                        // Each child is an AddConnection candidate from the
                                        // existing shape to the selected shape through the
                                        // connection item type; the label names both shapes. The
                                        // doubled braces leave literal placeholder tokens in the
                                        // icon path, and only the connection type name is
                                        // interpolated.
                                        closingCandidates.Add(new DiagramEditorCandidate(selection,
                                                                                         render,
                                                                                         existingShape,
                                                                                         possibleSourceConnection,
                                                                                         selectedShape,
                                                                                         _targetDirection,
                                                                                         string.Format(LocalizationHelpers.Localize("DiagramEditorCloseConnection"),
                                                                                                       _context.Method.GetLocalizedDisplayName(existingShape,
                                                                                                                                             requestCulture),
                                                                                                       _context.Method.GetLocalizedDisplayName(selectedShape,
                                                                                                                                             requestCulture)),
                                                                                         null,
                                                                                         $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Storage/Icon/{possibleSourceConnection.Name}.png"));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The group has no action of its own; its Children hold the choices. It yields one
            // element or none.
            if (closingCandidates.Count > 0)
            {
                yield return new DiagramEditorCandidate(selection,
                                                        render,
                                                        closingCandidates.ToArray(),
                                                        _sourceDirection,
                                                        LocalizationHelpers.Localize("DiagramEditorAddConnection"),
                                                        "PZ-DiagramEditor-AddConnection");
            }
        }

        /// <summary>
        /// Yields pairs of an item type and one of its connections, keeping only pairs where both
        /// that item type and the connection's other end (chosen by getOtherKey) map to the diagram
        /// type with at least one shape available in modelling. The caller's delegates select which
        /// connections to read and which end counts as the other.
        /// </summary>
        private IEnumerable<(IItemType key, Connection value)> GetConnections(Func<IItemType, IEnumerable<Connection>> getConnections,
                                                                              Func<Connection, string> getOtherKey,
                                                                              IDiagramType diagramType)
        {
            foreach (IItemType itemType in _context.Method.ItemTypes.Values)
            {
                // A null delegate or null result leaves connections null, and that item type is
                // skipped.
                IEnumerable<Connection> connections = getConnections?.Invoke(itemType)
                                                                    .CheckNull();
                if (connections != null && itemType.DiagramMappings.TryGetValue(diagramType.Name, out DiagramMapping itemTypeDiagramMapping) &&
                    itemTypeDiagramMapping.OrderedShapes.Any(s => s.IsAvailableInModelling))
                {
                    foreach (Connection connection in connections)
                    {
                        // A null other key becomes an empty string, which the TryGetValue lookup
                        // is expected to miss.
                        if (_context.Method.ItemTypes.TryGetValue(getOtherKey?.Invoke(connection) ?? string.Empty, out IItemType otherItemType) &&
                            otherItemType.DiagramMappings.TryGetValue(diagramType.Name, out DiagramMapping otherItemTypeDiagramMapping) &&
                            otherItemTypeDiagramMapping.OrderedShapes.Any(s => s.IsAvailableInModelling))
                        {
                            yield return (itemType, connection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists shapes that could be inserted between source and target. A middle item type
        /// qualifies when some item type has a connection from the source's item type to it, and
        /// some item type has a connection from it to the target's item type. Each such middle
        /// type's valid shape types become AddBetween candidates, sorted by shape type sort order.
        /// </summary>
        private IEnumerable<DiagramEditorCandidate> GetPossibleItemsBetween(IEnumerable<IShape> diagramShapes,
                                                                            IDiagram diagram,
                                                                            IDiagramType diagramType,
                                                                            string render,
                                                                            IShape source,
                                                                            IShape target,
                                                                            DiagramEditorCandidate.DiagramEditorDirection direction,
                                                                            DiagramEditorCandidate.PredictableShape predictable,
                                                                            FacetViewSelection selection,
                                                                            CultureInfo requestCulture)
        {
            var possibleItems = new List<DiagramEditorCandidate>();

            if (_context != null && _context.IsValid && diagram != null && diagramType != null && source != null && target != null)
            {
                // Connections keyed by the source's item type, whose other end is their target
                // key.
                IEnumerable<(IItemType key, Connection value)> itemTypeConnection = GetConnections(i => i.ConnectionsBySource.GetValue(source.Item.Type),
                                                                                                    c => c.TargetKey,
                                                                                                    diagramType);
                // Connections keyed by the target's item type, whose other end is their source
                // key.
                IEnumerable<(IItemType key, Connection value)> connectionItemType = GetConnections(i => i.ConnectionsByTarget.GetValue(target.Item.Type),
                                                                                                    s => s.SourceKey,
                                                                                                    diagramType);
                // Joins on a shared middle key. The indexer lookup cannot miss because
                // GetConnections already confirmed each target key exists. Distinct removes
                // repeated triples of the same three item types.
                var itemTypeConnectionItemType = itemTypeConnection.Join(connectionItemType,
                                                                         cIn => cIn.value.TargetKey,
                                                                         cOut => cOut.value.SourceKey,
                                                                         (cIn, cOut) => new
                                                                         {
                                                                             outerItemType = cIn.key,
                                                                             innerItemType = cOut.key,
                                                                             middleItemType = _context.Method.ItemTypes[cIn.value.TargetKey]
                                                                         })
                                                                   .Distinct()
                                                                   .ToList();

                foreach (var types in itemTypeConnectionItemType)
                {
                    foreach (IShapeType shapeType in _context.Method.FindShapeTypes(types.middleItemType, diagramType.Key))
                    {
                        // Candidates respect the same role, mapping, singleton and modelling
                        // checks as successors.
                        if (IsValidNewShape(diagramShapes,
                                            diagramType,
                                            shapeType,
                                            types.middleItemType,
                                            selection))
                        {
                            possibleItems.Add(new DiagramEditorCandidate(selection,
                                                                         render,
                                                                         source,
                                                                         types.outerItemType,
                                                                         shapeType,
                                                                         types.innerItemType,
                                                                         target,
                                                                         direction,
                                                                         shapeType.GetLocalizedDisplayName(diagram.Storage, requestCulture),
                                                                         predictable,
                                                                         iconUrl:
                                                                         $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Storage/Icon/{shapeType.Name}.png"));
                        }
                    }
                }
            }

            // Ordering is deferred; the sort runs when the caller enumerates.
            return possibleItems.OrderBy(r => r.ShapeType.SortOrder);
        }

        /// <summary>
        /// Offers new shapes to append after the selected shape. For each target item type of the
        /// selected item type that maps to the diagram, it follows that type's connections whose
        /// source is the selected item type to their target item types. It adds a valid shape type
        /// unless one with the same name is already offered in the target direction.
        /// </summary>
        private IEnumerable<DiagramEditorCandidate> GetSuccessorCandidates(FacetViewSelection selection,
                                                                           string render,
                                                                           IEnumerable<DiagramEditorCandidate> existingCandidates,
                                                                           IShape selectedShape,
                                                                           IItemType itemType,
                                                                           CultureInfo requestCulture = null)
        {
            var possibleItems = new List<DiagramEditorCandidate>();

            // No successors are offered when the method model says the selected shape cannot take
            // another outbound connection, given the neighbour counts from AddModellingCandidates.
            if (!_context.Method.AreOutboundConnectionsPossible(selectedShape, _countOfTargetShapes, _countOfSourceShapes))
            {
                return possibleItems;
            }

            foreach (IItemType targetItemType in itemType.TargetItemTypes.Values)
            {
                if (targetItemType.DiagramMappings.ContainsKey(_diagramType.Name))
                {
                    // Only the connection list of the intermediate target item type is searched,
                    // filtered by the selected item type as source.
                    foreach (IItemType possibleTargetItemType in targetItemType.OrderedConnections.Where(x => x.SourceKey == itemType.Name)
                                                                                                    .Select(x => _context.Method.ItemTypes.GetValue(x.TargetKey)))
                    {
                        foreach (IShapeType possibleTargetShape in possibleTargetItemType.ShapeTypes.Values.Join(_diagramType.ShapeTypes.Values,
                                                                                                                 outer => outer.Name,
                                                                                                                 inner => inner.Name,
                                                                                                                 (_, outer) => outer))
                        {
                            // The two All checks deduplicate against candidates added earlier in
                            // this run, such as target-side insert-between ones, and against this
                            // method's own results.
                            if (IsValidNewShape(_diagramShapes,
                                                _diagramType,
                                                possibleTargetShape,
                                                possibleTargetItemType,
                                                selection) &&
                                existingCandidates.All(c => c.ShapeTypeName != possibleTargetShape.Name || c.Direction != _targetDirection)
                                && possibleItems.All(c => c.ShapeTypeName != possibleTargetShape.Name || c.Direction != _targetDirection))
                            {
                                // The intermediate item type becomes the candidate's connection
                                // type, and the new shape type's item type supplies the label.
                                possibleItems.Add(new DiagramEditorCandidate(selection,
                                                                             render,
                                                                             selectedShape,
                                                                             targetItemType,
                                                                             possibleTargetShape,
                                                                             _targetDirection,
                                                                             possibleTargetItemType.GetLocalizedDisplayName(_diagram.Storage, requestCulture),
                                                                             null,
                                                                             $"~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Storage/Icon/{possibleTargetShape.Name}.png"));
                            }
                        }
                    }
                }
            }

            return possibleItems.OrderBy(r => r.ShapeType.SortOrder);
        }

        /// <summary>
        /// Loads the selection key as shape, diagram and entity. A selected diagram gets a direct
        /// go-to candidate; otherwise the item behind the shape, or the entity when it is an item,
        /// is used to find a child diagram.
        /// </summary>
        private List<DiagramEditorCandidate> HandleNavigation(FacetViewSelection selection,
                                                              string render,
                                                              CultureInfo requestCulture,
                                                              List<DiagramEditorCandidate> candidates)
        {
            var selectedShape = _context.Storage.LoadByOriginKey<IShape>(selection.SelectionKey);
            var selectedDiagram = _context.Storage.LoadByOriginKey<IDiagram>(selection.SelectionKey);
            var selectedEntity = _context.Storage.LoadByOriginKey<IEntity>(selection.SelectionKey);

            if (!AddNavigationCandidateForSelectedDiagram(render, selection,
                                                          requestCulture, candidates,
                                                          selectedDiagram))
            {
                // A shape's item wins over the entity; if neither yields an item, the
                // child-diagram step adds nothing.
                var selectedItem = (selectedShape?.Item) ?? selectedEntity as IItem;
                
                AddNavigationCandidateChildDiagram(render,
                                                   selection,
                                                   requestCulture,
                                                   candidates,
                                                   selectedShape,
                                                   selectedItem);
            }

            return candidates;
        }

        /// <summary>
        /// Reports through isElementFound whether the token's data source returns a proxy for the
        /// entity, and returns whether that proxy grants access under the token. A null token or
        /// entity gives false/false.
        /// </summary>
        private bool IsElementAccessible(ContextToken token, IEntity entity, out bool isElementFound)
        {
            isElementFound = false;
            if (token == null)
            {
                return false;
            }

            if (entity == null)
            {
                return false;
            }

            // The proxy is requested under the given token's facet view, so the same entity may be
            // found under one view and missing under another.
            ProxyBase entityProxy = token.FacetView.DataSource.GetProxy(new FacetViewSelection(token, entity.OriginKey));

            isElementFound = entityProxy != null;

            return entityProxy?.CanAccess(token) ?? false;
        }

        /// <summary>
        /// A layout counts as a lane layout when its layouter has a lane detection provider; a
        /// missing layout or provider gives false.
        /// </summary>
        private bool IsLaneLayout(string layoutKey, IContext context)
        {
            return DiagramHelper.GetLayout(layoutKey, context)
                                ?.Layouter?.Providers?.LaneDetectionProvider != null;
        }

        /// <summary>
        /// True only when both lists have the same count and equal keys at every position; e.g. [a,
        /// b] and [b, a] differ.
        /// </summary>
        private bool IsPlaneOrderConsistent(List<string> maintainedOrderedKeys, List<string> retrievedKeys)
        {
            if (maintainedOrderedKeys.Count != retrievedKeys.Count)
            {
                return false;
            }

            for (var i = 0; i < maintainedOrderedKeys.Count; i++)
            {
                if (retrievedKeys[i] != maintainedOrderedKeys[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires a lane detection provider that explicitly allows sorting; a missing layout or
        /// provider gives false.
        /// </summary>
        private bool IsPlaneOrderingSupported(string layoutKey, IContext context)
        {
            return DiagramHelper.GetLayout(layoutKey, context)
                                ?.Layouter?.Providers?.LaneDetectionProvider?.AllowLaneSorting == true;
        }

        #region ~ CLASS - Diagram Editor Candidate

        /// <summary>
        /// One action offered to the editor client. Object references are excluded from JSON and
        /// script serialization, while the string id properties carry keys that are resolved back
        /// through Storage when set. Each internal constructor fixes the Action name for one kind
        /// of action.
        /// </summary>
        public class DiagramEditorCandidate
        {
            /// <summary>
            /// Takes Storage and Method from the current web application's storage context. They
            /// stay null when that context is not valid, and the id setters then cannot resolve
            /// keys.
            /// </summary>
            public DiagramEditorCandidate()
            {
                WebApplication webApplication = WebApplication.Current;
                if (webApplication.StorageContext.IsValid)
                {
                    Storage = webApplication.StorageContext.Storage;
                    Method = webApplication.StorageContext.Method;
                }
            }

            /// <summary>
            /// Same as the parameterless constructor but binds to the given context.
            /// </summary>
            public DiagramEditorCandidate(IContext context)
            {
                if (context.IsValid)
                {
                    Storage = context.Storage;
                    Method = context.Method;
                }

            }

            /// <summary>
            /// GoToDiagram action. It first sets DiagramId from the selection, then overrides it
            /// with the target diagram key.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string render,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string iconUrl,
                                            string navigateDiagramId,
                                            string cssClass = null)
                    : this(selection, "GoToDiagram", render, direction, alternateText, cssClass, iconUrl)
            {
                // NavigateDiagramId keeps the raw key, while DiagramId reflects only what Storage
                // can load for that key.
                this.NavigateDiagramId = navigateDiagramId;
                this.DiagramId = navigateDiagramId;
            }

            /// <summary>
            /// SwitchPath action with an empty render, which the base constructor turns into the
            /// default layout key.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string iconUrl,
                                            IShape currentShape,
                                            IShape otherShape,
                                            string cssClass = null)
                    : this(selection, "SwitchPath", string.Empty, direction, alternateText, cssClass, iconUrl)
            {
                this.SourceShape = currentShape.EnsureOriginKey();
                this.TargetShape = otherShape.EnsureOriginKey();
            }

            /// <summary>
            /// SwitchLaneOrder action carrying the full current lane order.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string layoutKey,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string iconUrl,
                                            List<string> planeHeaderIds)
                    : this(selection, "SwitchLaneOrder", layoutKey, direction, alternateText, null, iconUrl)
            {
                this.PlaneHeaderIds = planeHeaderIds;
            }

            /// <summary>
            /// ReplaceLaneRelevantEntity action; the lane entity key is the selection's own key.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string layoutKey,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string iconUrl,
                                            string dialogFacetViewKey,
                                            List<string> shapeKeysOnLane)
                    : this(selection, "ReplaceLaneRelevantEntity", layoutKey, direction, alternateText, null, iconUrl)
            {
                this.DialogFacetViewKey = dialogFacetViewKey;
                this.ShapeKeysOnLane = shapeKeysOnLane;
                this.LaneEntityKey = selection.SelectionKey;
            }

            /// <summary>
            /// AddSuccessor action with the selected shape as source; Predictable is always Source
            /// here.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string render,
                                            IShape currentShape,
                                            IItemType connectionType,
                                            IShapeType newShapeType,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string cssClass = null,
                                            string iconUrl = null)
                    : this(selection, "AddSuccessor", render, direction, alternateText, cssClass, iconUrl)
            {
                this.SourceShape = currentShape.EnsureOriginKey();
                this.SourceConnectionType = connectionType;
                this.ShapeType = newShapeType;

                this.Predictable = PredictableShape.Source;
            }

            /// <summary>
            /// AddBetween action linking source, new shape type and target through two connection
            /// types.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string render,
                                            IShape sourceShape,
                                            IItemType sourceConnectionType,
                                            IShapeType shapeType,
                                            IItemType targetConnectionType,
                                            IShape targetShape,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            PredictableShape predictable,
                                            string cssClass = null,
                                            string iconUrl = null)
                    : this(selection, "AddBetween", render, direction, alternateText, cssClass, iconUrl)
            {
                this.SourceShape = sourceShape.EnsureOriginKey();
                this.SourceConnectionType = sourceConnectionType;
                this.ShapeType = shapeType;
                this.TargetConnectionType = targetConnectionType;
                this.TargetShape = targetShape.EnsureOriginKey();
                this.Predictable = predictable;
            }

            /// <summary>
            /// AddConnection action between two existing shapes.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string render,
                                            IShape sourceShape,
                                            IItemType connectionType,
                                            IShape targetShape,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string cssClass = null,
                                            string iconUrl = null)
                    : this(selection, "AddConnection", render, direction, alternateText, cssClass, iconUrl)
            {
                this.SourceShape = sourceShape.EnsureOriginKey();
                this.SourceConnectionType = connectionType;
                this.TargetShape = targetShape.EnsureOriginKey();
            }

            /// <summary>
            /// Group candidate with a null action whose Children hold the real actions.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string render,
                                            DiagramEditorCandidate[] children,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string cssClass = null,
                                            string iconUrl = null)
                    : this(selection, null, render, direction, alternateText, cssClass, iconUrl)
            {
                this.Children = children;
            }

            /// <summary>
            /// Delete action for one shape.
            /// </summary>
            internal DiagramEditorCandidate(FacetViewSelection selection,
                                            string render,
                                            IShape currentShape,
                                            DiagramEditorDirection direction,
                                            string alternateText,
                                            string cssClass = null,
                                            string iconUrl = null)
                    : this(selection, "Delete", render, direction, alternateText, cssClass, iconUrl)
            {
                this.SourceShape = currentShape.EnsureOriginKey();
            }

            /// <summary>
            /// Shared setup for every internal constructor. Storage must be assigned before
            /// DiagramId, because the DiagramId setter loads through Storage.
            /// </summary>
            private DiagramEditorCandidate(FacetViewSelection selection,
                                           string action,
                                           string render,
                                           DiagramEditorDirection direction,
                                           string alternateText,
                                           string cssClass,
                                           string iconUrl)
            {
                this.Selection = selection;
                this.FacetName = selection.Facet.Type.Name;
                this.FacetViewKey = selection.FacetView.Key;
                this.Storage = selection.Token.Context.Storage;
                this.Method = selection.Token.Context.Method;

                this.Action = action;
                // The diagram key prefers the version key and falls back to the context key when
                // the version key is blank.
                this.DiagramId = string.IsNullOrWhiteSpace(selection.VersionKey) ? selection.ContextKey : selection.VersionKey;
                // Blank render keys become the default layout key.
                this.Render = string.IsNullOrWhiteSpace(render) ? "VerticalProcess" : render;
                this.Direction = direction;
                this.AlternateText = alternateText;
                this.CssClass = cssClass;
                this.IconUrl = iconUrl;
            }

            public string Action { get; set; }
            public string AlternateText { get; set; }
            public DiagramEditorCandidate[] Children { get; set; }
            public string CssClass { get; set; }

            [ScriptIgnore, JsonIgnore]
            public IDiagram Diagram { get; private set; }

            /// <summary>
            /// Reading returns the loaded diagram's origin key, so a key that Storage cannot
            /// resolve reads back as null.
            /// </summary>
            public string DiagramId
            {
                get => this.Diagram?.OriginKey;
                set => this.Diagram = this.Storage.LoadByOriginKey<IDiagram>(value);
            }

            public string DialogFacetViewKey { get; set; }
            public DiagramEditorDirection Direction { get; set; }
            public string FacetName { get; }
            public string FacetViewKey { get; }
            public string IconUrl { get; set; }
            public string LaneEntityKey { get; set; }

            /// <summary>
            /// Method is used by the ShapeTypeName setter to resolve shape type names.
            /// </summary>
            [ScriptIgnore]
            [JsonIgnore]
            public IMethod Method { get; set; }

            public string NavigateDiagramId { get; set; }
            public IEnumerable<string> PlaneHeaderIds { get; set; }
            public PredictableShape Predictable { get; set; }
            public string Render { get; set; }

            [ScriptIgnore]
            [JsonIgnore]
            public FacetViewSelection Selection { get; }

            public IEnumerable<string> ShapeKeysOnLane { get; set; }

            [ScriptIgnore, JsonIgnore]
            public IShapeType ShapeType { get; private set; }

            /// <summary>
            /// Setting a blank name or a name unknown to Method leaves ShapeType unchanged.
            /// </summary>
            public string ShapeTypeName
            {
                get => this.ShapeType?.Name;

                set
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        if (this.Method?.ShapeTypes.ContainsKey(value) ?? false)
                        {
                            this.ShapeType = this.Method.ShapeTypes[value];
                        }
                    }
                }
            }

            [ScriptIgnore]
            [JsonIgnore]
            public IItemType SourceConnectionType { get; private set; }

            [ScriptIgnore]
            [JsonIgnore]
            public IShape SourceShape { get; private set; }

            /// <summary>
            /// Reading and writing work the same way as DiagramId, but for shapes; TargetShapeId
            /// below follows the same rule.
            /// </summary>
            public string SourceShapeId
            {
                get => this.SourceShape?.OriginKey;
                set => this.SourceShape = this.Storage.LoadByOriginKey<IShape>(value);
            }

            /// <summary>
            /// Set only in constructors; when it is null, the id setters throw.
            /// </summary>
            [ScriptIgnore]
            [JsonIgnore]
            public IStorage Storage { get; }

            [ScriptIgnore]
            [JsonIgnore]
            public IItemType TargetConnectionType { get; private set; }

            [ScriptIgnore]
            [JsonIgnore]
            public IShape TargetShape { get; private set; }

            public string TargetShapeId
            {
                get => this.TargetShape?.OriginKey;
                set => this.TargetShape = this.Storage.LoadByOriginKey<IShape>(value);
            }

            #region ~ ENUM - DiagramEditorDirection 

            /// <summary>
            /// Byte-backed; the constructor maps vertical and horizontal layouts onto these four
            /// values.
            /// </summary>
            public enum DiagramEditorDirection : byte
            {
                Up,
                Down,
                Left,
                Right
            }

            #endregion

            /// <summary>
            /// AddSuccessor always uses Source; AddBetween uses Target on the source side and
            /// Source on the target side.
            /// </summary>
            public enum PredictableShape : byte
            {
                Source,
                Target
            }
        }

        #endregion

        #region ~ CLASS - Plane information

        /// <summary>
        /// Lane and plane data for the current selection, supplied with the request; GetCandidates
        /// reads its PlaneType to pick which steps run.
        /// </summary>
        public class PlaneInformation
        {
            public PlaneInformation()
            {
            }

            public List<string> PlaneHeaderIds { get; set; }

            public string PlaneHeaderType { get; set; }

            /// <summary>
            /// Serialized by Json.NET as the enum member name instead of its number.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public PlaneTypes PlaneType { get; set; }

            public List<string> ShapeKeysOnLane { get; set; }
        }

        #endregion
    }
}
