/*
 * Links the shapes of a BPMN lane set to element containers that stand for the lanes. Two static
 * helpers search the method's item types for the element-container type and the connection type
 * whose mapping for the diagram type contains a shape of a fixed shape-type value. Convert
 * resolves those types, checks them against the release-cycle settings, and finds the facet and
 * view to create containers in. It then handles each lane: it reuses the container whose
 * application/bpmn.id equals the lane id, or creates one, and connects each referenced flow-node
 * shape to it. If the setup cannot be resolved, an error is logged and the call ends before any
 * lane is touched.
 */
using System;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using ProxyBase = Evvitor.Base.Framework.BusinessObjects.ProxyBase;
using Evvitor.Base.Serialization.Bpml.Bpmn20;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    internal class LaneSetConverter
    {
        private readonly LaneSet _element;

        protected IEventLog EventLog { get; set; }

        public LaneSetConverter(LaneSet laneSet, IEventLog eventLog)
        {
            this._element = laneSet;
            this.EventLog = eventLog;
        }

        /// <summary>
        /// Returns the first connection item type whose mapping for diagramType lists a shape of
        /// the given fixed type value. With no match, FirstOrDefault yields a default pair whose
        /// Value is null.
        /// </summary>
        public static Framework.Method.IItemType GetLaneRelevantConnectionItemType(IMethod method, string diagramType)
        {
            return method.ItemTypes.FirstOrDefault(
                i => i.Value.DefaultKind == ItemKind.CXN
                     && i.Value.DiagramMappings.TryGetValue(diagramType, out var dm)
                     && dm.OrderedShapes.Any(s => (long)s.Type == 34359738880L)).Value;
        }

        /// <summary>
        /// Same search as GetLaneRelevantConnectionItemType, but for element-container item types
        /// and a different fixed shape-type value. Returns null when nothing matches.
        /// </summary>
        public static Framework.Method.IItemType GetLaneRelevantElementContainerItemType(IMethod method, string diagramType)
        {
            return method.ItemTypes.FirstOrDefault(
                i => i.Value.DefaultKind == ItemKind.ElementContainer && 
                     i.Value.DiagramMappings.TryGetValue(diagramType, out var dm)
                     && dm.OrderedShapes.Any(s => (long)s.Type == 17179869440L)).Value;
        }

        /// <summary>
        /// idShapeMapping maps BPMN ids to shapes already created for the diagram. Flow-node
        /// references whose id is not a key are skipped without a log entry.
        /// </summary>
        internal void Convert(
            ContextToken token,
            IDiagram diagram,
            System.Collections.Generic.IDictionary<string, IShape> idShapeMapping)
        {
            if (token == null)
                return;

            // A lane set without lanes has nothing to link.
            if (_element.lane is null)
                return;

            var laneRelevantElementContainerItemType = GetLaneRelevantElementContainerItemType(token?.Context?.Method, diagram?.Type);
            if (laneRelevantElementContainerItemType is null)
            {
                EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineLaneRelevantElementContainerItemType);
                return;
            }

            var laneRelevantConnectionItemType = GetLaneRelevantConnectionItemType(token?.Context?.Method, diagram?.Type);
            if (laneRelevantConnectionItemType is null)
            {
                EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineLaneRelevantElementConnectionItemType);
                return;
            }

            ReleaseCycleBehaviourSetting releaseBehaviourSetting = token?.Context?.Behaviours?.ReleaseBehaviourSetting;
            if (releaseBehaviourSetting is null)
            {
                EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineDiagramReleaseBehaviourSetting);
                return;
            }

            ReleaseCycleElementType releaseCyleElementType = releaseBehaviourSetting.TypesByTypeString[laneRelevantElementContainerItemType.Key];
            if (releaseCyleElementType is null)
            {
                EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Error, 0,
                    Properties.Resources.Error_UnableToDetermineLaneRelevantElementContainerItemTypeReleaseCycleType);
                return;
            }

            // The release-cycle entry for the container type must name that same type as its
            // element container; otherwise the call stops with an error.
            if (releaseCyleElementType.ElementContainerType != laneRelevantElementContainerItemType.Key)
            {
                EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Error, 0,
                    Properties.Resources.Error_LaneRelevantElementContainerItemTypeReleaseTypesDontMatch);
                return;
            }

            string typeToken;
            ReleaseCycleElementType releasedType;
            // When the container type has a release-cycle entry, new containers are created as
            // that entry's VersionType. Otherwise the container type key itself is used.
            if (token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(laneRelevantElementContainerItemType.Key, out releasedType))
                typeToken = releasedType.VersionType;
            else
                typeToken = laneRelevantElementContainerItemType.Key;

            ElementType laneRelevantElementType = token.Context.RuleSet.GetElementType(typeToken);

            // FirstOrDefault on a dictionary returns a default pair when nothing matches. Value is
            // then null and no lane is processed.
            var placementFacetKeyValuePair = token.Context.Facets.FirstOrDefault(f => f.Value.Type.ElementTypes.ContainsKey(laneRelevantElementType.Key));

            // Process elements
            var atomicFacet = placementFacetKeyValuePair.Value;
            if (atomicFacet is null)
            {
                EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineLaneRelevantElementContainerItemType);
                return;
            }
            // Prefers the orphans view's default atomic facet view and falls back to the facet
            // type's own default.
            var atomicView = atomicFacet.Type.OrphansView.DefaultAtomicFacetView ?? atomicFacet.Type.DefaultAtomicFacetView;
            // Token scoped to the placement facet and view. It is used only for the inserts inside
            // the loop.
            var atomicToken = new ContextToken(token.Context, token.Role, token.User, atomicFacet, atomicView, token.CancellationToken);

            foreach (var lane in _element.lane)
            {
                // A lane without an id could not be found again by id, so it is skipped.
                if (lane.id is null)
                    continue;

                // Looks for an existing container of the release-cycle container type that carries
                // this lane's id, so a later conversion of the same lane reuses it instead of
                // creating another.
                var element = StorageFindEntitiesUtility.FindFirstEntity(token.Context.Storage,
                    new System.Collections.Generic.List<string> { releaseCyleElementType.ElementContainerType },
                    e => e.GetAttribute("application/bpmn.id", System.Globalization.CultureInfo.InvariantCulture)?.Value?.ToString().Equals(lane.id) == true);

                var proxyBase = element != null ? ProxyBase.Get(token.Context, element) : null;
                if (proxyBase is null)
                {
                    ProxyBase atomic = null;
                    // Any exception from naming or inserting is logged as a warning and leaves
                    // atomic null, so only this lane is skipped.
                    try
                    {
                        string name = BpmnConverter.GetName(lane);
                        atomic = atomicView.DataSource.Insert(atomicToken, null, laneRelevantElementType.Key, name);
                    }
                    catch
                    {
                        EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Warning, 0,
                            Properties.Resources.Warning_UnableToDetermineLaneNameDirectlyOrFromFallback);
                    }
                    if (atomic is null)
                        continue;

                    var container = token.Context.Behaviours?.ReleaseBehaviour;

                    // A missing release behaviour ends the whole call, so later lanes are not
                    // processed either. This differs from the per-lane skips around it.
                    if (container is null)
                        return;
                    element = container.GetElementContainer(atomic.PrimaryEntity);
                    proxyBase = element != null ? ProxyBase.Get(token.Context, element) : null;
                    if (proxyBase is null)
                        continue;

                    // Stamping the lane id lets the lookup above find this container next time.
                    proxyBase.SetAttributeValue("application/bpmn.id", System.Globalization.CultureInfo.InvariantCulture, lane.id);
                }
                
                IItem laneRelevantElementContainer = proxyBase?.GetMappedItem();

                if (laneRelevantElementContainer != null)
                    foreach (string flowNodeReferenceId in lane.flowNodeRef ?? Array.Empty<string>())
                        if (idShapeMapping.ContainsKey(flowNodeReferenceId))
                        {
                            IShape elementShape = idShapeMapping[flowNodeReferenceId];
                            // Connects the element shape, as source, to the container, allowing
                            // only the connection type whose name equals the resolved connection
                            // item type key. On failure, a warning gives the shape item's display
                            // name, or null when the shape has no item.
                            if (!ShapeUtility.Connect(elementShape, laneRelevantElementContainer, out IShape _, out IShape _, x => x.Name == laneRelevantConnectionItemType.Key, Direction.Source))
                                EventLog?.LogEvent(GetType(), System.Diagnostics.TraceEventType.Warning, 0,
                                    Properties.Resources.Warning_FailedToConnectShape_0_ToLaneRelevantElementContainer,
                                    elementShape.Item == null ? null : StorageUtility.GetDisplayName(elementShape.Item, null));
                        }
            }
        }
    }
}
