/*
 * Collects the items connected to the process-step shapes reachable from the context proxy's
 * mapped diagram, as a read-only list that is never reported empty. GetInternal picks its starting
 * point from the processing mode fixed at construction: the flat original mode resolves
 * sub-process shapes to the mapped diagrams of their (versioned) containers, the hierarchical mode
 * starts from the context's own mapped diagram, and the redefined mode takes step shapes and
 * association-diagram center shapes directly. For the first two modes
 * GetProcessStepShapesFromCompleteHierarchy walks the diagrams, sharing one visited set of origin
 * keys per call so each diagram is read once. The connected shapes of the resulting shapes are
 * then filtered by the related and relation filters and by personalization, deduplicated by origin
 * key and wrapped as proxies.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.Exceptions;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;

    #endregion


    /// <summary>
    /// Contains the specialized functionality for a <see cref="ChildSubProcessesTasksConnectedItemsContext" /> context object.
    /// </summary>
    public class ChildSubProcessesTasksConnectedItemsContext : RelatedContextBase
    {
        #region Fields

        /// <summary>
        /// Set to true by the constructor, so the hierarchy walk always also reads the association
        /// diagrams of the step shapes it finds.
        /// </summary>
        private readonly bool _checkAssociationDiagrams;
        /// <summary>
        /// Selects which branch of GetInternal builds the starting shapes and whether the hierarchy
        /// walk recurses past the first level; the parameterless constructor uses
        /// RedefinedOneLevelOnlyFlatEvaluation.
        /// </summary>
        private readonly ProcessingMode _processingMode;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ChildSubProcessesTasksConnectedItemsContext" /> class with default values.
        /// </summary>
        public ChildSubProcessesTasksConnectedItemsContext()
            : this(ProcessingMode.RedefinedOneLevelOnlyFlatEvaluation)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChildSubProcessesTasksConnectedItemsContext" /> class.
        /// </summary>
        /// <param name="processingMode">
        /// A value how to evaluate the related tasks connected to child sub processes.
        /// </param>
        public ChildSubProcessesTasksConnectedItemsContext(ProcessingMode processingMode)
        {
            _checkAssociationDiagrams = true;
            _processingMode = processingMode;
        }

        #endregion

        #region Public Properties

        /// <inheritdoc />
        public override bool CanAddNew
        {
            get { return false; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Used by the redefined mode; returns null when the proxy built for the shape's item has
        /// no association diagram.
        /// </summary>
        private static IShape GetAssociationDiagramCenterShape(ContextToken token, IShape shape)
        {
            IDiagram diagram = ProxyBase.Get(token.Context, shape.Item, shape).AssociationDiagram;

            return diagram?.GetCenterShape();
        }

        /// <summary>
        /// Same as the previous helper, but for the last version of the shape's item, detected from
        /// the role; returns null when no version exists or the version has no association diagram.
        /// </summary>
        private static IShape GetAssociationDiagramCenterShapeOfVersion(ContextToken token, IShape shape)
        {
            ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            IEntity version = releaseBehaviour.GetLastVersionEntity(shape.Item, token, LastVersionStrategy.DetectFromRole);
            if (version == null)
                return null;

            IDiagram diagram = ProxyBase.Get(token.Context, version, shape).AssociationDiagram;
            if (diagram == null)
                return null;

            return diagram.GetCenterShape();
        }

        /// <summary>
        /// Yields exactly one proxy, as an iterator so it can feed SelectMany: the given proxy when
        /// there is no release behaviour, when its primary entity is not an element container or
        /// when no version entity exists for the token's role and user; otherwise a new proxy for
        /// that version entity.
        /// </summary>
        private static IEnumerable<ProxyBase> GetVersion(ContextToken token, ReleaseCycleBehaviourBase rcb, ProxyBase p)
        {
            if (rcb == null)
            {
                yield return p;
                yield break;
            }

            IEntity version = null;
            IEntity entity = p.PrimaryEntity;
            if (rcb.IsElementContainer(entity))
                version = rcb.GetVersionEntity(entity, token.Role, token.User);

            yield return version != null
                ? ProxyBase.Get(token.Context, version, null)
                : p;
        }

        /// <summary>
        /// The four shape types the hierarchy walk counts as process steps; main-process shapes are
        /// not included here.
        /// </summary>
        private static bool IsDataRelevantProcessStepShape(IShape s)
        {
            return s.Type == "STX_SUB_PROCESS" || s.Type == "STX_SUB_PROCESS_IF" ||
                s.Type == "ST_FUNC" || s.Type == "STX_FUNC_IF";
        }

        /// <summary>
        /// Adds the two main-process shape types; only the redefined mode uses this wider test.
        /// </summary>
        private static bool IsDataRelevantProcessStepShapeIncludingMainProcess(IShape s)
        {
            return s.Type == "STX_MAIN_PROCESS" || s.Type == "STX_MAIN_PROCESS_IF" ||
                IsDataRelevantProcessStepShape(s);
        }

        /// <summary>
        /// Null-safe: a null proxy or element type yields false, so only proxies typed
        /// SubProcessDiagram or SubProcessContainer pass.
        /// </summary>
        private static bool IsRelevantElementType(ProxyBase p)
        {
            return p?.ElementType?.Key == "SubProcessDiagram"
                || p?.ElementType?.Key == "SubProcessContainer";
        }

        #endregion

        #region Public Methods

        /// <inheritdoc />
        public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy,
            EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            // Token and proxy are required; missing adapters or unknown facet names only fall back
            // to the base selection.
            if (token == null)
                throw new ParameterException("token", nameof(GetSelection));

            if (proxy == null)
                throw new ParameterException("proxy", nameof(GetSelection));

            // The parent adapter takes precedence over the entity adapter when both are given.
            var adapter = parentEntityAdapter ?? entityAdapter;
            if (adapter == null)
                return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);

            Facet facet;
            if (!token.Context.Facets.TryGetValue(adapter.FacetName, out facet))
                return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);

            FacetView facetView;
            if (!facet.Type.FacetViews.TryGetValue(adapter.FacetViewKey, out facetView))
                return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);

            // The new token targets the adapter's facet view but keeps the context, role, user and
            // cancellation token of the incoming one.
            var newToken = ContextToken.CreateContextToken(facet, token.Context, token.Role, token.User, facetView,
                token.CancellationToken);

            return new FacetViewSelection(newToken, proxy.Id);
        }

        /// <inheritdoc />
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            // the result should never be empty
            return false;
        }

        /// <inheritdoc />
        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            ReleaseCycleBehaviourBase rcb = token.Context.Behaviours.ReleaseBehaviour;
            // Exactly one of these two becomes the input for the final step: the diagram list in
            // the flat original and hierarchical modes, or the shape sequence in the redefined
            // mode.
            List<IDiagram> processAndSubDiagrams = null;
            IEnumerable<IShape> subProcessAndAssociationDiagramCentralShapes = null;
            switch (_processingMode)
            {
                case ProcessingMode.OriginalFlatEvaluation:
                    // Only sub-process shapes count here; if there is no mapped diagram,
                    // stepShapes is null and is treated as empty.
                    var stepShapes = contextProxy?.GetMappedDiagram()?.GetShapes()
                        .Where(s => s.Type == "STX_SUB_PROCESS"
                                    || s.Type == "STX_SUB_PROCESS_IF");

                    // Shapes without an item are dropped; each proxy is built with its shape.
                    var containers = (stepShapes ?? Enumerable.Empty<IShape>()).Select(s => new { Shape = s, s.Item })
                        .Where(t => t.Item != null)
                        .Select(t => ProxyBase.Get(token.Context, t.Item, t.Shape));

                    // Each container is swapped for its version proxy where one exists, then kept
                    // only if it is a sub-process element type with a mapped diagram.
                    var diagrams = containers.SelectMany(p => GetVersion(token, rcb, p))
                        .Where(IsRelevantElementType)
                        .Select(p => p.GetMappedDiagram())
                        .Where(d => d != null);

                    // Materialized because the hierarchy walk marks each listed diagram as visited
                    // by origin key.
                    processAndSubDiagrams = diagrams.ToList();

                    break;

                case ProcessingMode.HierarchicalAggregation:
                    // Starts from the context's own diagram; with no mapped diagram the list stays
                    // empty and the walk yields no shapes.
                    processAndSubDiagrams = new List<IDiagram>();

                    var startingDiagram = contextProxy?.GetMappedDiagram();
                    if (startingDiagram != null)
                        processAndSubDiagrams.Add(startingDiagram);

                    break;

                case ProcessingMode.RedefinedOneLevelOnlyFlatEvaluation:
                    // Each step shape, main-process shapes included, contributes itself plus the
                    // association-diagram center shapes of its item and of its last version; the
                    // context's own association center shape is added and nulls dropped. If the
                    // context proxy or its mapped diagram is null, the null-conditional chain
                    // makes the whole expression null, so the result is empty.
                    subProcessAndAssociationDiagramCentralShapes = contextProxy?.GetMappedDiagram()?.GetShapes()
                            .Where(IsDataRelevantProcessStepShapeIncludingMainProcess)
                            .SelectMany(pss => (IEnumerable<IShape>)(new[]
                               {
                                    pss,
                                    GetAssociationDiagramCenterShape(token, pss),
                                    GetAssociationDiagramCenterShapeOfVersion(token, pss)
                               }))
                            .Union((contextProxy?.AssociationDiagram?.GetCenterShape()).YieldThis())
                            .Where(pss => pss != null);
                    break;
            }

            if (processAndSubDiagrams != null)
            {
                // A fresh visited set per call, so nothing carries over between GetInternal calls.
                var resultingShapes = GetProcessStepShapesFromCompleteHierarchy(token, rcb, 
                    processAndSubDiagrams, new HashSet<string>());

                // Union also removes shapes that appear more than once.
                var filteredShapes = resultingShapes
                    .Union((contextProxy?.AssociationDiagram?.GetCenterShape()).YieldThis())
                    .Where(pss => pss != null);

                subProcessAndAssociationDiagramCentralShapes = filteredShapes;
            }

            if (subProcessAndAssociationDiagramCentralShapes == null)
            {
                return Enumerable.Empty<ProxyBase>();
            }

            // For every starting shape its connected shapes passing IsValidRelatedItem are taken;
            // their items are deduplicated by origin key, kept only if personalization accepts the
            // version entity for the token's role and user, and wrapped as proxies without a
            // shape.
            return subProcessAndAssociationDiagramCentralShapes
                .SelectMany(pss => pss.GetConnectedShapes(IsValidRelatedItem))
                .Select(s => s.Item)
                .DistinctBy(i => i.OriginKey)
                // ReSharper disable once ArrangeMethodOrOperatorBody
                .Where(r => IsValidByPersonalized(token, rcb.GetVersionEntity(r, token.Role, token.User)))
                .Select(i => ProxyBase.Get(token.Context, i, null));
        }

        /// <inheritdoc />
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            return true;
        }

        /// <summary>
        /// Recursive walk. Example: diagrams [A], A holds step S1 whose association diagram B holds
        /// step S2; newShapes becomes {S1, S2} and visited {A, B}. The flat mode returns here;
        /// otherwise the sub-process child diagrams of A not yet visited are walked next. The
        /// recursive call at the end is evaluated eagerly as a Union argument, so visited is
        /// updated before any result is enumerated.
        /// </summary>
        private IEnumerable<IShape> GetProcessStepShapesFromCompleteHierarchy(ContextToken token,
            ReleaseCycleBehaviourBase rcb, List<IDiagram> diagrams, HashSet<string> visited)
        {
            // An empty or null list ends the recursion.
            if (diagrams == null || diagrams.Count == 0)
            {
                return Enumerable.Empty<IShape>();
            }

            // Only diagrams not yet visited contribute shapes, which keeps cycles from being read
            // twice.
            var newShapes = diagrams.Where(d => !visited.Contains(d.OriginKey))
                .SelectMany(d => d.GetShapes())
                .Where(IsDataRelevantProcessStepShape)
                .ToList();

            diagrams.ForEach(d => visited.Add(d.OriginKey));

            if (_checkAssociationDiagrams)
            {
                // Association diagrams are found through the version proxy of each new shape, when
                // one exists.
                var associationDiagrams = newShapes.Select(s => ProxyBase.Get(token.Context, s, null))
                    .SelectMany(p => GetVersion(token, rcb, p))
                    .Select(p => p.AssociationDiagram)
                    .Where(d => d != null)
                    .ToList();

                newShapes = newShapes
                    .Union(associationDiagrams.Where(d => !visited.Contains(d.OriginKey))
                    .SelectMany(d => d.GetShapes())
                    .Where(IsDataRelevantProcessStepShape))
                    .ToList();

                associationDiagrams.ForEach(d => visited.Add(d.OriginKey));
            }

            if (_processingMode == ProcessingMode.OriginalFlatEvaluation)
            {
                return newShapes;
            }

            // Child proxies come from the default atomic facet view's data source of each diagram,
            // including already visited ones, but only unvisited sub-process diagrams are passed
            // on.
            var newDiagrams = diagrams.Select(d => ProxyBase.Get(token.Context, d, null))
                .SelectMany(p =>
                {
                    return p.FacetType.DefaultAtomicFacetView.DataSource.GetProxies(token, p);
                })
                .Where(IsRelevantElementType)
                .Select(p => p.GetMappedDiagram())
                .ExcludeNullValues()
                .Where(d => !visited.Contains(d.OriginKey))
                .ToList();

            return newShapes.Union(GetProcessStepShapesFromCompleteHierarchy(token, rcb, newDiagrams, visited));
        }

        /// <summary>
        /// Accepts a relation shape when its item type is in RelatedFilters and, if RelationFilters
        /// is non-empty, the item types of its first source and first target shapes are in
        /// RelationFilters. A side with no shape counts as matching: with RelationFilters holding
        /// only "A", a relation from an "A" item to nothing passes, one from "B" to "A" fails.
        /// </summary>
        private bool IsValidRelatedItem(IShape related)
        {
            var leftTypeKey = related.GetSourceShapes()?.FirstOrDefault()?.Item?.Type;
            var rightTypeKey = related.GetTargetShapes()?.FirstOrDefault()?.Item?.Type;

            return RelatedFilters.ContainsKey(related.Item.Type)
                && (RelationFilters.Count == 0 || ((leftTypeKey == null || RelationFilters.ContainsKey(leftTypeKey))
                    && (rightTypeKey == null || RelationFilters.ContainsKey(rightTypeKey))));
        }

        /// <summary>
        /// An enum that defines different processing modes how to evaluate the related tasks connected to child sub processes.
        /// </summary>
        public enum ProcessingMode
        {
            /// <summary>
            /// Flat original processing mode.
            /// </summary>
            OriginalFlatEvaluation,

            /// <summary>
            /// Full hierarchical processing mode.
            /// </summary>
            HierarchicalAggregation,

            /// <summary>
            /// Processing mode for redefined steps. 
            /// One level only and flat.
            /// </summary>
            RedefinedOneLevelOnlyFlatEvaluation,
        }
        
        #endregion
    }
}
