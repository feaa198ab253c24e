/*
 * Splits a diagram's shapes into lanes: one lane per item that GetLaneRelevantItems selects, a
 * default lane for structure shapes no other lane claims, and a lane for note shapes. The
 * constructor reads the related types, the global related types, their relation-type lists, the
 * layout key and the sorting flag from settings. GetLaneInfo asks GetLaneRelevantItems which items
 * get a lane, fills each non-default lane through GetShapes and EvaluateResult, puts leftovers
 * into the default lane, and lets EvaluateLaneOrder apply an order stored on the diagram. GetHash
 * runs the same computation and condenses lane membership into one SHA-512 hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    /// <summary>
    /// Configuration is read once in the constructor and the fields are only read afterwards; each
    /// call builds its lane dictionaries locally.
    /// </summary>
    public class ConnectedEntityLaneProvider : ILaneDetectionProvider, IDiagramHash
    {
        /// <summary>
        /// Entity types whose presence makes GetShapesForGlobalRelatedTypes pull in shapes from
        /// association diagrams; empty unless the GlobalRelatedTypes setting is present.
        /// </summary>
        private readonly HashSet<string> _globalRelatedTypes = new HashSet<string>();
        /// <summary>
        /// Maps each global related type to the relation types read from the setting of the same
        /// name; EvaluateResult accepts a first-hop shape whose type appears in any of these sets.
        /// </summary>
        private readonly SortedDictionary<string, HashSet<string>> _globalRelatedTypesToRelationTypes = new SortedDictionary<string, HashSet<string>>();
        /// <summary>
        /// Selects the plane-order attribute type used to read and clear the stored lane order;
        /// stays null when no LayoutKey setting exists.
        /// </summary>
        private readonly string _layoutKey;

        /// <summary>
        /// Item types that can own a lane and that EvaluateResult accepts as second-hop shapes;
        /// when the setting is missing it stays empty, which is logged, and no item gets its own
        /// lane.
        /// </summary>
        private readonly HashSet<string> _relatedTypes = new HashSet<string>();

        /// <summary>
        /// Maps each related type to its relation types, read from a setting named after the
        /// related type; a type without such a setting gets no entry, so it contributes no relation
        /// types.
        /// </summary>
        private readonly SortedDictionary<string, HashSet<string>> _relatedTypesToRelationTypes =
            new SortedDictionary<string, HashSet<string>>();

        public ConnectedEntityLaneProvider(SettingsBase settings)
        {
            // Without settings every field keeps its empty initial value, so no item ever
            // qualifies for its own lane.
            if (settings == null)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, $"The {GetType().Name} requires settings to be configured in LayoutConfig.xml.");
                return;
            }
            
            // True only when the setting exists and parses as a boolean true; a missing or
            // unparsable value such as "yes" gives false.
            AllowLaneSorting = settings.TryGetValue("AllowLaneSorting", out var result) && bool.TryParse(result.Value, out var flag1) && flag1;

            if (settings.TryGetValue("LayoutKey", out var layoutKeySetting))
            {
                _layoutKey = layoutKeySetting.Value;
            }

            if (settings.TryGetValue("RelatedTypes", out var relationTypeSetting))
            {
                _relatedTypes = relationTypeSetting.SplitValueToHashSet();
            }
            if (settings.TryGetValue("GlobalRelatedTypes", out relationTypeSetting))
            {
                _globalRelatedTypes = relationTypeSetting.SplitValueToHashSet();
            }
            // Logged but not fatal: construction continues and the relation-type map stays empty.
            if (_relatedTypes.IsEmpty())
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, $"The {GetType().Name} requires an enumeration of RelatedTypes to be configured.");
            }
            // Each related type names a further setting listing its relation types, e.g. if
            // RelatedTypes yields A and B and a setting named A yields R1 and R2, A maps to {R1,
            // R2}, while B gets no entry without a setting named B.
            foreach (var relatedType in _relatedTypes)
            {
                if (!settings.TryGetValue(relatedType, out var relationType) || _relatedTypesToRelationTypes.ContainsKey(relatedType))
                {
                    continue;
                }
                _relatedTypesToRelationTypes[relatedType] = relationType.SplitValueToHashSet();
            }
            // Same lookup for the global types; their lists feed the same first-hop check in
            // EvaluateResult.
            foreach (var relatedType in _globalRelatedTypes)
            {
                if (!settings.TryGetValue(relatedType, out var relationType) || _globalRelatedTypesToRelationTypes.ContainsKey(relatedType))
                {
                    continue;
                }
                _globalRelatedTypesToRelationTypes[relatedType] = relationType.SplitValueToHashSet();
            }
        }

        public bool AllowLaneSorting { get; }

        public bool SortLanesByName { get; }
        
        /// <summary>
        /// Groups shapes by item so GetLaneRelevantItems can track which shapes of an item it has
        /// visited; entries created here start as false, and GetLaneRelevantItems sets them to true
        /// as it goes.
        /// </summary>
        private static Dictionary<IItem, Dictionary<IShape, bool>> GetShapesPerItem(IEnumerable<IShape> shapes)
        {
            var dictionary = new Dictionary<IItem, Dictionary<IShape, bool>>();
            
            foreach (var shape in shapes)
            {
                if (!dictionary.ContainsKey(shape.Item))
                {
                    dictionary[shape.Item] = new Dictionary<IShape, bool>();
                }
                else
                {
                    dictionary[shape.Item][shape] = false;
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Returns null for a missing diagram or token; otherwise reruns GetLaneInfo, so the hash
        /// changes whenever the lane count, lane entities or lane members change.
        /// </summary>
        public string GetHash(IDiagram diagram, ContextToken token) 
        {
            if (diagram == null || token == null)
            {
                return null;
            }
            var laneInfo = GetLaneInfo(diagram, token);
            
            var stringBuilder = new StringBuilder();
            
            // Entity keys and member keys of each lane are sorted before hashing, so order inside
            // a lane does not affect the result, while the order in which LaneInfos yields lanes
            // does.
            stringBuilder.Append(CommonUtility.GetSHA512Hash(laneInfo.LaneInfos.Count));
            foreach (var entry in laneInfo.LaneInfos)
            {
                stringBuilder.Append(CommonUtility.GetSHA512Hash(entry.Key.Entities.Select(s => s.OriginKey).OrderBy(e => e).ToList()));
                stringBuilder.Append(CommonUtility.GetSHA512Hash(entry.Value.Values.Select(s => s.OriginKey).OrderBy(e => e).ToList()));
            }

            return CommonUtility.GetSHA512Hash(stringBuilder);
        }
        
        /// <summary>
        /// Logs and throws ArgumentNullException for a null diagram. Builds a dictionary from lane
        /// info to shapes keyed by primary key, fills it, then hands it to EvaluateLaneOrder, which
        /// also drops empty lanes.
        /// </summary>
        public IDiagramLaneInfo GetLaneInfo(IDiagram diagram, ContextToken token)
        {
            if (diagram == null)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, $"GetLaneInfo() requires a valid diagram.");
                throw new ArgumentNullException(nameof(diagram));
            }
            var laneDictionary = new Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>>();
            // Items that own a lane; center shapes found on global related diagrams come back
            // through the out parameter so they are also candidates for lane membership.
            var lanesForItems = GetLaneRelevantItems(token, diagram, out var centerShapes);
            
            // initial lane for existing shapes
            ILaneInfo laneInfo = new ConnectedEntityLaneInfo(null);
            laneDictionary[laneInfo] = new Dictionary<IPrimaryKey, IShape>();
            
            // add a lane for each existing structure
            foreach (var item in lanesForItems)
            {
                laneDictionary[new ConnectedEntityLaneInfo(item.YieldThis())] = new Dictionary<IPrimaryKey, IShape>();
            }
            // Notes get their own lane holding every note shape; ToDictionary throws if two notes
            // share a primary key.
            var notes = diagram.GetShapes("STX_DIAGRAM_NOTE");

            if (notes.IsNotEmpty())
            {
                laneDictionary[new ConnectedEntityLaneInfo(true)] = notes.ToDictionary(n => n.PrimaryKey);
            }
            
            // Only structure-building shapes with an item take part; together with the center
            // shapes they are the candidates each lane is filled from.
            var structureShapes = diagram.GetShapes().Where(s => s.Item != null && s.IsStructureBuilding()).ToList();
            var shapesPerLane = structureShapes.Union(centerShapes).ToList();
            
            // The default lane is skipped here and only receives leftovers below. Lanes are
            // processed in dictionary order and EvaluateResult refuses shapes already held by
            // another lane, so an earlier lane can claim a shape before a later lane sees it.
            foreach (var lane in laneDictionary.Keys)
            {
                if (lane.IsDefault)
                {
                    continue;
                }

                foreach (var shape in shapesPerLane)
                {
                    var shapes = GetShapes(laneDictionary, lane, shape, shapesPerLane, diagram);
                    foreach (var connectedShape in shapes.ToList())
                    {
                        // A shape found from several candidates is stored once per lane; the first
                        // instance is kept.
                        if (!laneDictionary[lane].ContainsKey(connectedShape.PrimaryKey))
                        {
                            laneDictionary[lane][connectedShape.PrimaryKey] = connectedShape;
                        }
                    }
                }
            }
            
            // Structure shapes no lane claimed go to the default lane; unclaimed center shapes are
            // not placed anywhere.
            var notDeterminedShapes = structureShapes.Except(laneDictionary.Values.SelectMany(v => v.Values)).Distinct().ToList();
            
            foreach (var shape in notDeterminedShapes)
            {
                laneDictionary[laneInfo][shape.PrimaryKey] = shape;
            }

            return EvaluateLaneOrder(laneDictionary, diagram);
        }

        /// <summary>
        /// Drops empty lanes and, if the diagram stores a lane order for this layout key that
        /// matches the current lanes one to one, returns them in that order with the sorted flag
        /// set; any mismatch clears the stored order and returns the lanes unsorted.
        /// </summary>
        private DiagramLaneInfo EvaluateLaneOrder(Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneDictionary, IDiagram diagram)
        {
            var normalLaneDictionary = new Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>>();
            var sortedLaneDictionary = new Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>>();
            
            // The stored order is a list of origin keys, one per non-supplemental lane.
            var oderedLaneAttribute = RelatedEntitiesContext.GetOriginKeys(diagram, RenderingUtility.GetPlaneOrderAttributeType(_layoutKey), null).ToList();
            
            foreach (var laneInfo in laneDictionary.Keys)
            {
                if (laneDictionary[laneInfo].Count > 0)
                {
                    normalLaneDictionary[laneInfo] = laneDictionary[laneInfo];
                }
            }

            // No stored order: return the lanes unsorted without touching the diagram.
            if (oderedLaneAttribute.Count == 0)
            {
                return new DiagramLaneInfo(normalLaneDictionary);
            }

            // A key count that differs from the number of non-supplemental lanes, e.g. three lanes
            // against two keys, means the stored order no longer fits, so the attribute is set to
            // null.
            if (normalLaneDictionary.Keys.Count(k => !k.IsSupplementalLane) != oderedLaneAttribute.Count)
            {
                diagram.SetAttributeValue(RenderingUtility.GetPlaneOrderAttributeType(_layoutKey), null, CultureInfo.InvariantCulture, null);
                return new DiagramLaneInfo(normalLaneDictionary);
            }
            
            foreach (var laneKey in oderedLaneAttribute)
            {
                ILaneInfo matchingLane;

                // This fixed key stands for the default lane, which is matched through IsDefault
                // instead of an entity lookup.
                if (laneKey == "00002222-4444-6666-8888-AAAACCCCFFFF")
                {
                    matchingLane = normalLaneDictionary.Keys.FirstOrDefault(k => k.IsDefault);
                }

                else
                {
                    // An origin key that no longer loads is skipped, which makes the count check
                    // below fail and clears the order.
                    var laneItem = diagram.Storage.LoadByOriginKey<IEntity>(laneKey);

                    if (laneItem == null)
                    {
                        continue;
                    }

                    // When the loaded entity names a container, the lane is matched by the
                    // container's origin key, otherwise by the key itself.
                    var containerOriginKey = laneItem.GetAttributeValue<string>("application/x-attribute.release-cycle.element-container-originkey", CultureInfo.InvariantCulture);

                    matchingLane =
                        normalLaneDictionary.Keys.FirstOrDefault(k => k.Entities.Select(e => e.OriginKey).Contains(containerOriginKey ?? laneKey));
                }

                // Lanes are added in stored order; a key that matches an already added lane
                // replaces its entry instead of adding one, which also makes the count check fail.
                if (matchingLane != null && normalLaneDictionary[matchingLane].Count > 0)
                {
                    sortedLaneDictionary[matchingLane] = normalLaneDictionary[matchingLane];
                }
            }
        
            // Every stored key must have matched a distinct non-empty lane; otherwise the order is
            // cleared and the unsorted lanes are returned.
            if (oderedLaneAttribute.Count != sortedLaneDictionary.Keys.Count)
            {
                diagram.SetAttributeValue(RenderingUtility.GetPlaneOrderAttributeType(_layoutKey), null, CultureInfo.InvariantCulture, null);
                return new DiagramLaneInfo(normalLaneDictionary);
            }

            // Supplemental lanes are not part of the stored order and are appended after the
            // ordered lanes.
            foreach (var keyValuePair in normalLaneDictionary)
            {
                if (keyValuePair.Key.IsSupplementalLane)
                {
                    sortedLaneDictionary[keyValuePair.Key] = keyValuePair.Value;
                }
            }
            return new DiagramLaneInfo(sortedLaneDictionary, true);
        }
        
        /// <summary>
        /// Walks two hops from shape, along sources when inspectTargetShapes is false and along
        /// targets when true: the first hop needs a type from either relation map, the second a
        /// related type that passes the method relevance check. For each such pair not already
        /// taken, it adds the structure-building ones among shape (or originalShape) and the
        /// second-hop shape to collectedShapes, unless another lane already owns them.
        /// </summary>
        private void EvaluateResult(
            bool inspectTargetShapes, Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneDictionary, ILaneInfo laneInfo, IShape shape, SortedDictionary<IPrimaryKey, IShape> collectedShapes, IShape originalShape = null)
        {
            if (laneDictionary == null || laneInfo == null || shape == null || collectedShapes == null)
            {
                return;
            }
            // The method read from application-layer storage is passed to
            // CheckLaneRelevanceByMethod for each second-hop shape.
            var method = shape.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            foreach (var connectedShape in inspectTargetShapes ? shape.GetTargetShapes() : shape.GetSourceShapes())
            {
                if (connectedShape.Item == null)
                {
                    continue;
                }

                if (!_relatedTypesToRelationTypes.Values.SelectMany(relationType => relationType).Contains(connectedShape.Item.Type) && !_globalRelatedTypesToRelationTypes.Values.SelectMany(relationType => relationType).Contains(connectedShape.Item.Type))
                {
                    continue;
                }
                
                foreach (var subConnectedShape in inspectTargetShapes ? connectedShape.GetTargetShapes() : connectedShape.GetSourceShapes())
                {
                    if (subConnectedShape.Item == null || !_relatedTypes.Contains(subConnectedShape.Item.Type))
                    {
                        continue;
                    }
                    // Relevance is judged against the diagram being laid out: originalShape's
                    // diagram when shape comes from another diagram.
                    if (!subConnectedShape.CheckLaneRelevanceByMethod(method, (originalShape??shape).Diagram))
                    {
                        continue;
                    }

                    // If any of the three shapes is already collected in this call, the pair adds
                    // nothing new and is skipped.
                    if (collectedShapes.ContainsKey(shape.PrimaryKey) || collectedShapes.ContainsKey(connectedShape.PrimaryKey) || collectedShapes.ContainsKey(subConnectedShape.PrimaryKey))
                    {
                        continue;
                    }
                    
                    var otherLanes = laneDictionary.Keys.Except(laneInfo.YieldThis()).ToList();
                    var containsInOtherLane = false;
                    
                    // A second-hop shape already held by another non-default lane, or whose item
                    // is one of that lane's entities, belongs to that lane.
                    foreach (var lane in otherLanes)
                    {
                        if (lane.IsDefault)
                        {
                            continue;
                        }

                        if (!laneDictionary[lane].ContainsKey(subConnectedShape.PrimaryKey) && !lane.Entities.Contains(subConnectedShape.Item))
                        {
                            continue;
                        }
                        containsInOtherLane = true;
                        break;
                    }
                    
                    // Only the entity check sets the flag in this loop: another non-default lane
                    // listing shape's item among its entities claims the pair; the remaining
                    // branches only decide whether the scan goes on.
                    foreach (var lane in otherLanes)
                    {
                        if (lane.IsDefault)
                        {
                            continue;
                        }

                        if (lane.Entities.Contains(shape.Item))
                        {
                            containsInOtherLane = true;
                        }

                        if (!laneDictionary[lane].ContainsKey(shape.PrimaryKey))
                        {
                            continue;
                        }
                        
                        if (lane.Entities.Count() == 1 && lane.Entities.First().Equals(subConnectedShape.Item))
                        {
                            continue;
                        }
                    
                        if (containsInOtherLane)
                        {
                            break;
                        }
                    }
                    // Last guard: the shape that would be stored (originalShape when given) must
                    // not already sit in any other lane, the default lane included.
                    if (!containsInOtherLane)
                    {
                        var shapeToCheck = originalShape ?? shape;
                        if (shapeToCheck == null)
                        {
                            continue;
                        }
                        foreach (var lane in otherLanes)
                        {
                            if (laneDictionary[lane].Values.Contains(shapeToCheck))
                            {
                                containsInOtherLane = true;
                                break;
                            }
                        }

                        if (containsInOtherLane)
                        {
                            continue;
                        }
                        // Only structure-building shapes are collected, matching the candidate
                        // list built in GetLaneInfo.
                        if (shapeToCheck.IsStructureBuilding())
                        {
                            collectedShapes[shapeToCheck.PrimaryKey] = shapeToCheck;
                        }
                        if (subConnectedShape.IsStructureBuilding())
                        {
                            collectedShapes[subConnectedShape.PrimaryKey] = subConnectedShape;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the items that get their own lane: an item qualifies when one of its shapes has
        /// a related type, touches a neighbour whose item type is among the relation types of
        /// _relatedTypesToRelationTypes, and passes the method relevance check. Global relation
        /// types are not part of this test. A null diagram yields empty sets.
        /// </summary>
        private HashSet<IItem> GetLaneRelevantItems(ContextToken token, IDiagram diagram, out HashSet<IShape> affectedCenterShapes)
        {
            var existingItems = new HashSet<IItem>();
            affectedCenterShapes = new HashSet<IShape>();
            if (diagram == null)
            {
                return existingItems;
            }
            var method = diagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            var itemList = new List<IItem>();
            var structureShapes = new List<IShape>();
            var listOfSourceTargetItems = new List<IEntity>();
            // Only the non-global relation types, with nulls and duplicates removed.
            var allRelationTypes = _relatedTypesToRelationTypes.Values
                .SelectMany(relationType => relationType)
                .ExcludeNullValues()
                .Distinct()
                .ToHashSet();
            
            // Shapes without an item and graphics items are ignored.
            var allShapes = diagram.GetShapes()
                .Where(s => s.Item != null)
                .Where(s => s.Item.Kind != ItemKind.GFX)
                .ToHashSet();

            // For diagrams other than RenderDiagram, shapes from global related association
            // diagrams join the pool and their center shapes are reported; with no global types
            // the helper returns its input, so the union adds nothing and the center shapes come
            // from the diagram itself.
            if (!(diagram is RenderDiagram))
            {
                var globalRelatedShapes = GetShapesForGlobalRelatedTypes(token, allShapes);
                allShapes = allShapes.Union(globalRelatedShapes).ToHashSet();
                affectedCenterShapes = globalRelatedShapes.Where(s => s.IsCenterShape()).ToHashSet();
            }
            var shapesPerItem = GetShapesPerItem(allShapes);
            
            // Holds the shape types, not items, of structure-building shapes; it is the filter
            // passed to GetConnectedShapes.
            var allStructureBuildingItems = allShapes.Where(s => s.IsStructureBuilding())
                .Select(s => s.Type)
                .ToHashSet();

            // First pass: shapes that live on this diagram; render shapes also need their original
            // shape on this diagram.
            foreach (var shape in allShapes)
            {
                if (shape is RenderShape relevantRenderShape)
                {
                    // skip communication shapes of not relevant diagram
                    if (relevantRenderShape.OriginalShape?.Diagram.OriginKey != diagram.OriginKey)
                    {
                        continue;
                    }
                }
                if (shape.Diagram.OriginKey != diagram.OriginKey)
                {
                    continue;
                }
                // An item seen before is checked again only while some of its entries in
                // shapesPerItem are still false; once all are true it is skipped.
                if (itemList.Contains(shape.Item))
                {
                    if (shapesPerItem[shape.Item].Values.All(v => v))
                    {
                        continue;
                    }
                }
                if (!itemList.Contains(shape.Item))
                {
                    itemList.Add(shape.Item);
                }
                var relatedShapes = shape.GetSourceShapes().Union(shape.GetTargetShapes());
                if (_relatedTypes.Contains(shape.Item.Type)
                    && relatedShapes.Select(cs => cs.Item).Any(i => i != null && allRelationTypes.Contains(i.Type))
                    && shape.CheckLaneRelevanceByMethod(method, diagram))
                {
                    var globalLaneInfoRelatedEntityTypeKeys = relatedShapes
                        .Where(s => s.Item != null && s.Item.Type.In(allRelationTypes))
                        .Select(s => s.Type)
                        .ToHashSet();
                    listOfSourceTargetItems.AddRange(
                        shape.GetConnectedShapes(allStructureBuildingItems, globalLaneInfoRelatedEntityTypeKeys));
                    structureShapes.AddRange(relatedShapes);
                    existingItems.Add(shape.Item);
                }
                // Marks this shape visited so further shapes of the same item can be skipped once
                // all are done.
                shapesPerItem[shape.Item][shape] = true;
            }
            // Second pass: shapes not handled above, chiefly those pulled in from other diagrams;
            // render shapes whose original is on this diagram are skipped, and the visited flags
            // keep fully handled items from being checked again.
            foreach (var shape in allShapes)
            {
                if (shape is RenderShape renderShape)
                {
                    if (renderShape.OriginalShape?.Diagram.OriginKey == diagram.OriginKey)
                    {
                        continue;
                    }
                }
                if (itemList.Contains(shape.Item))
                {
                    if (shapesPerItem[shape.Item].Values.All(v => v))
                    {
                        continue;
                    }
                }
                if (!itemList.Contains(shape.Item))
                {
                    itemList.Add(shape.Item);
                }
                var relatedShapes = shape.GetSourceShapes().Union(shape.GetTargetShapes());
                if (_relatedTypes.Contains(shape.Item.Type)
                    && relatedShapes.Select(cs => cs.Item).Any(i => i != null && allRelationTypes.Contains(i.Type))
                    && shape.CheckLaneRelevanceByMethod(method, diagram))
                {
                    var globalLaneInfoRelatedEntityTypeKeys = relatedShapes
                        .Where(s => s.Item != null && s.Item.Type.In(allRelationTypes))
                        .Select(s => s.Type)
                        .ToHashSet();
                    listOfSourceTargetItems.AddRange(
                        shape.GetConnectedShapes(allStructureBuildingItems, globalLaneInfoRelatedEntityTypeKeys));
                    structureShapes.AddRange(relatedShapes);
                    existingItems.Add(shape.Item);
                }
                shapesPerItem[shape.Item][shape] = true;
            }
            return existingItems;
        }

        /// <summary>
        /// Returns an empty list for a missing dictionary, lane or shape.
        /// </summary>
        private List<IShape> GetShapes(Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneDictionary, ILaneInfo laneInfo, IShape shape, List<IShape> structureShapes, IDiagram diagram)
        {
            if (laneDictionary == null)
            {
                return new List<IShape>();
            }

            if (laneInfo == null)
            {
                return new List<IShape>();
            }

            if (shape == null)
            {
                return new List<IShape>();
            }
            var collectedShapesDictionary = new SortedDictionary<IPrimaryKey, IShape>();
            // For a shape from another diagram, looks up the structure shape on this diagram with
            // the same item origin key so relevance and lane checks use the local counterpart;
            // null when there is none or the shape is already local.
            var originalShape = shape.Diagram.OriginKey != diagram.OriginKey
                ? structureShapes.FirstOrDefault(s => 
                    s.Diagram.OriginKey == diagram.OriginKey &&
                    s.Item.OriginKey == shape.Item.OriginKey)
                : null;
            // Sources are walked before targets into one dictionary keyed by primary key, so
            // shapes found in both passes appear once and the result is ordered by key.
            EvaluateResult(false, laneDictionary, laneInfo, shape, collectedShapesDictionary, originalShape);
            EvaluateResult(true, laneDictionary, laneInfo, shape, collectedShapesDictionary, originalShape);
            return collectedShapesDictionary.Values.ToList();
        }
        
        /// <summary>
        /// Returns the shapes of the association diagrams of the given shapes' items, or of their
        /// version entities from the release behaviour for the token's role and user when an item
        /// has none. Render shapes are skipped, and a diagram holding only a single center shape
        /// adds nothing. With no global related types the input set is returned unchanged.
        /// </summary>
        private HashSet<IShape> GetShapesForGlobalRelatedTypes(ContextToken token, HashSet<IShape> shapes)
        {
            if (_globalRelatedTypes.IsEmpty())
            {
                return shapes;
            }
            var listOfFoundShapes = new List<IShape>(); 
            
            foreach (var shape in shapes)
            {
                if (shape is RenderShape)
                {
                    continue;
                }
                if (!shape.Item.TryGetAssociationDiagram(out var versionDiagram))
                {
                    var latestEntity = token.Context.Behaviours.ReleaseBehaviour.GetVersionEntity(shape.Item, token.Role, token.User);

                    if (latestEntity == null || !latestEntity.TryGetAssociationDiagram(out versionDiagram))
                    {
                        continue;
                    }
                }

                var relatedShapes = versionDiagram.GetShapes().ToList();
                if (relatedShapes.Count == 1 && relatedShapes[0].IsCenterShape())
                {
                    continue;
                }
                listOfFoundShapes.AddRange(versionDiagram.GetShapes());
            }
            return listOfFoundShapes.ToHashSet();
        }
    }
}
