/*
 * Groups the structure-building shapes of a diagram into swim lanes and puts those lanes in order.
 * Each lane is keyed by the entities its shapes connect to through the configured related and
 * relation types. GetLaneInfo collects the shapes from the working diagram, and
 * CreateLanesAndAddShapes places each one through GetConnectedShapes, GetRelatedShapes and
 * AddShapeToLaneDictionary. EvaluateLaneOrder then orders the lanes from a plane-order attribute
 * stored on the origin diagram, or by lane name. GetHash builds its digest from a fresh
 * GetLaneInfo result, so it changes whenever lane membership or lane order changes. The settings
 * read by the constructor control both the grouping and the ordering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;


namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    // Internal class for rendering layout configuration provider
    internal class SwimLaneProvider : ILaneDetectionProvider, IDiagramHash
    {
        // Hash set to store related types
        readonly HashSet<string> _relatedTypes;

        // String to store layout key
        readonly string _layoutKey;

        // Sorted dictionary to store related types to relation types
        readonly SortedDictionary<string, HashSet<string>> _relatedTypesToRelationTypes;

        // Constructor initializes SwimLaneProvider instance
        public SwimLaneProvider(SettingsBase settings)
        {
            // If settings is null, log an error and return
            if (settings == null)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, $"The {this.GetType().Name} requires settings to be configured in {nameof(LayoutConfig)}.xml.");
                // Leaving here means no fields are assigned, so the dictionary and type set stay
                // null and both flags stay false.
                return;
            }
            // Initialize _relatedTypesToRelationTypes as a new sorted dictionary
            this._relatedTypesToRelationTypes = new SortedDictionary<string, HashSet<string>>();
            // Parse settings for SortLanesByName
            KeyValueSetting swimlaneSortByName;
            
            // A missing key or a value that bool.TryParse rejects leaves the flag false, so "True"
            // or "false" are accepted but "1" is not.
            if (settings.TryGetValue("SortLanesByName", out swimlaneSortByName) && bool.TryParse(swimlaneSortByName.Value, out bool sortLanesByName))
            {
                this.SortLanesByName = sortLanesByName;
            }
            // Parse settings for AllowLaneSorting
            KeyValueSetting swimlaneAllowSortByName;
            if (settings.TryGetValue("AllowLaneSorting", out swimlaneAllowSortByName) && bool.TryParse(swimlaneAllowSortByName.Value, out bool allowSortByName))
            {
                this.AllowLaneSorting = allowSortByName;
            }
            // Parse settings for RelatedTypes
            KeyValueSetting relatedTypesSetting;
            // SplitValueToHashSet turns one setting value into a set of related-type names, and
            // each of these names is looked up again below as its own setting key.
            if (settings.TryGetValue("RelatedTypes", out relatedTypesSetting))
            {
                this._relatedTypes = relatedTypesSetting.SplitValueToHashSet();
            }
            if (this._relatedTypes.IsEmpty())
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "The {Name} requires an enumeration of RelatedTypes to be configured.", this.GetType().Name);
            }
            KeyValueSetting layoutKeySetting;
            // _layoutKey selects which plane-order attribute EvaluateLaneOrder reads and clears;
            // if it is absent, it stays null.
            if (settings.TryGetValue("LayoutKey", out layoutKeySetting))
            {
                this._layoutKey = layoutKeySetting.Value;
            }
            // Parse settings for RelationTypesByRelatedTypes
            foreach (string relatedType in this._relatedTypes ?? Enumerable.Empty<string>())
            {
                KeyValueSetting relationTypesSetting;
                // The setting whose key is a related-type name lists the relation types that may
                // link a structure shape to that related type. A related type without such a
                // setting gets no entry and so never takes part in lane matching.
                if (settings.TryGetValue(relatedType, out relationTypesSetting) &&
                    !this._relatedTypesToRelationTypes.ContainsKey(relatedType))
                {
                    this._relatedTypesToRelationTypes[relatedType] = relationTypesSetting.SplitValueToHashSet();
                }
            }
        }

        // Property indicates if lanes are sorted by name
        public bool SortLanesByName { get; }

        public bool AllowLaneSorting { get; }
        /// <summary>
        /// The digest covers the lane count, each lane's sorted entity origin keys and each lane's
        /// sorted shape origin keys. Because lanes are appended in the order GetLaneInfo returns,
        /// swapping two lanes changes the result, while reordering shapes inside a lane does not.
        /// </summary>
        public string GetHash(IDiagram diagram, ContextToken token)
        {
            var laneInfo = GetLaneInfo(diagram, token);

            var stringone = new StringBuilder();
            // Hashing the count first keeps the digest of two lanes distinct from the digest of
            // one lane with the same combined keys.
            stringone.Append(CommonUtility.GetSHA512Hash(laneInfo.LaneInfos.Count));
            foreach (var lane in laneInfo.LaneInfos)
            {
                stringone.Append(CommonUtility.GetSHA512Hash(lane.Key.Entities.Select(s => s.OriginKey).OrderBy(e => e).ToList()));

                stringone.Append(CommonUtility.GetSHA512Hash(lane.Value.Values.Select(s => s.OriginKey).OrderBy(e => e).ToList()));
            }
            // The outer hash is taken over the concatenation of the per-part hashes, not over the
            // raw keys.
            return CommonUtility.GetSHA512Hash(stringone);
        }

        /// <summary>
        /// When the diagram is layout-controlling, shapes still come from the working diagram, but
        /// the origin diagram is loaded by origin key and used for connections and the stored
        /// order.
        /// </summary>
        public IDiagramLaneInfo GetLaneInfo(IDiagram diagram, ContextToken token)
        {
            // Check if the diagram is null, throw an exception if it is
            if (diagram == null)
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "GetLaneInfo() requires a valid diagram.");
                throw new ArgumentNullException(nameof(diagram));
            }

            // Load the original diagram
            var originDiagram = diagram is IDiagramLayoutControlling diagramLayoutControlling
                                  ? StorageUtility.LoadByOriginKey<IDiagram>(token.Context.Storage, diagram.OriginKey)
                                  : diagram;
            // Create the lane dictionary
            var laneDictionary = new Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>>();
            // This entity-less lane is seeded before any shape is placed, so
            // AddShapeToLaneDictionary can test it with RepresentativeFor for every shape. If
            // nothing lands in it, it is removed below.
            var structureBuildingContainer = new SwimLaneInfo(null);
            laneDictionary[structureBuildingContainer] = new Dictionary<IPrimaryKey, IShape>();

            // Get structural shapes with non-empty item
            var structureShapes = diagram.GetShapes().Where(s => s.Item != null && ShapeUtility.IsStructureBuilding(s)).ToList();
            // Create lanes and add shapes
            CreateLanesAndAddShapes(ref laneDictionary, structureShapes, token, originDiagram);

            // Get notes from the diagram
            var notes = diagram.GetShapes(new[] { "STX_DIAGRAM_NOTE" });
            // If notes are not empty, add notes to lane dictionary
            if (notes.IsNotEmpty())
            {
                // Notes get their own entity-less lane keyed by primary key; ToDictionary throws
                // if two notes share a primary key.
                laneDictionary[new SwimLaneInfo(null)] = notes.ToDictionary(n => n.PrimaryKey);
            }

            // If the structure is empty, remove it from the lane dictionary
            if (laneDictionary[structureBuildingContainer].Count == 0)
            {
                laneDictionary.Remove(structureBuildingContainer);
            }

            // The dictionary is built from the working diagram, while the stored order is read
            // from the origin diagram.
            return EvaluateLaneOrder(laneDictionary, originDiagram, token);
        }


        // private method to evaluate lane order
        private DiagramLaneInfo EvaluateLaneOrder(Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneDictionary, IDiagram diagram, ContextToken token)
        {
            // Lanes are copied into this dictionary in the order they are accepted, and that copy
            // order is the order returned.
            var newLaneDictionary = new Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>>();
            // get strings from plane order attribute
            var planeOrderKeys = RelatedEntitiesContext.GetOriginKeys(diagram, RenderingUtility.GetPlaneOrderAttributeType(_layoutKey)).ToList();
            // check if there are plane order keys
            if (planeOrderKeys.Count > 0)
            {
                // check if the number of non-supplemental lanes is the same as the number of plane order keys
                if (laneDictionary.Keys.Count(k => !k.IsSupplementalLane) != planeOrderKeys.Count)
                {
                    // A count mismatch means the stored order no longer fits the current lanes.
                    // The attribute is reset and the unordered lanes are returned; for example,
                    // three non-supplemental lanes against two stored keys leads here.
                    StorageUtility.SetAttributeValue(diagram, RenderingUtility.GetPlaneOrderAttributeType(_layoutKey), valueProvider : default);
                    return new DiagramLaneInfo(laneDictionary);
                }
                // go through the plane order keys
                foreach (var laneKey in planeOrderKeys)
                {
                    // check if the lane key is the default key
                    ILaneInfo lane;
                    // A stored key equal to this fixed literal is resolved to the lane whose
                    // IsDefault is set, with no storage lookup.
                    if (laneKey == "00002222-4444-6666-8888-AAAACCCCFFFF")
                    {
                        // get the default plane order lane
                        lane = laneDictionary.Keys.FirstOrDefault(k => k.IsDefault);
                    }
                    else
                    {
                        // Ensure the lane key is a valid key for a physical object
                        var laneRelevantEntity = StorageUtility.LoadByOriginKey<IEntity>(diagram.Storage, laneKey);
                        if (laneRelevantEntity == null)
                        {
                            // A key whose entity can't be loaded is skipped. The later count check
                            // then sees fewer lanes than keys, resets the attribute and falls back
                            // to the default order.
                            continue;
                        }

                        // get the lane if the lane key contains a container key AND the stored plane order array contains a container key, otherwise get the lane if it contains the lane key
                        string laneContainerKey = null;
                        // For version entities, a lane is matched by the shared element-container
                        // origin key, so a lane still matches after its entity has been replaced
                        // by another version in the same container.
                        if (token.Context.Behaviours.ReleaseBehaviour.IsVersionEntity(laneRelevantEntity))
                        {
                            laneContainerKey = StorageUtility.GetAttributeValue<string>(laneRelevantEntity, "application/x-attribute.release-cycle.element-container-originkey", CultureInfo.InvariantCulture);

                        }
                        // Without a container key, the lane must contain an entity with the loaded
                        // entity's origin key, or with the stored key when that origin key is
                        // null.
                        lane = !string.IsNullOrEmpty(laneContainerKey)
                                   ? laneDictionary.Keys
                                                   .FirstOrDefault(k => k.Entities.FirstOrDefault(e => StorageUtility.GetAttributeValue<string>(e, "application/x-attribute.release-cycle.element-container-originkey", CultureInfo.InvariantCulture) == laneContainerKey) != null)
                                   : laneDictionary.Keys.FirstOrDefault(k => k.Entities
                                                                       .Select(e => e.OriginKey)
                                                                       .Contains(laneRelevantEntity.OriginKey ?? laneKey));
                    }

                    // Empty lanes are never copied, so a key that resolves to an empty lane also
                    // produces the count mismatch below.
                    if (lane != null && laneDictionary[lane].Count > 0)
                    {
                        newLaneDictionary[lane] = laneDictionary[lane];
                    }
                }
                // check if missing keys in plane order attribute
                if (planeOrderKeys.Count != newLaneDictionary.Keys.Count)
                {
                    // This also triggers when two keys resolve to the same lane, because the
                    // second assignment overwrites the first and the copy ends up one lane short.
                    StorageUtility.SetAttributeValue(diagram, RenderingUtility.GetPlaneOrderAttributeType(_layoutKey), valueProvider: default);
                    // return default order
                    return new DiagramLaneInfo(laneDictionary);
                }
                else
                {
                    // add supplemental lanes to the end
                    foreach (var lane in laneDictionary)
                    {
                        // Supplemental lanes are not counted against the stored keys and are
                        // always appended after the ordered lanes, in dictionary enumeration
                        // order.
                        if (lane.Key.IsSupplementalLane)
                        {
                            newLaneDictionary[lane.Key] = lane.Value;
                        }
                    }
                }

                // return lane in plane order
                return new DiagramLaneInfo(newLaneDictionary, true);
            }
            else if (SortLanesByName)
            {
                // if sorting lanes by name, order the lanes
                foreach (var lane in laneDictionary.Keys.OrderBy(li => li.Name).ToList())
                {
                    // When lanes are sorted by name, empty lanes are dropped, just as in the
                    // plane-order branch.
                    if (laneDictionary[lane].Count > 0)
                    {
                        newLaneDictionary[lane] = laneDictionary[lane];
                    }
                }
                // return sorted dictionary
                return new DiagramLaneInfo(newLaneDictionary, true);
            }

            // return lane in default order
            return new DiagramLaneInfo(laneDictionary);
        }

        /// <summary>
        /// Falls back to the working-diagram shape when the origin storage has no shape with the
        /// same origin key.
        /// </summary>
        private static IShape GetShapeFromOriginDiagram(IShape shape, IDiagram originDiagram)
        {
            return StorageUtility.LoadByOriginKey<IShape>(originDiagram.Storage, shape.OriginKey) ?? shape;
        }

        /// <summary>
        /// Each structure shape is placed exactly once: either under the entities found through the
        /// first related type that yields connections, or with no entities.
        /// </summary>
        private void CreateLanesAndAddShapes(ref Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneDictionary, List<IShape> structureShapes,
                                            ContextToken token, IDiagram originDiagram)
        {
            foreach (var shape in structureShapes)
            {
                var match = false;
                // _relatedTypesToRelationTypes is a SortedDictionary, so related types are tried
                // in sorted key order, and the first one that yields connected shapes decides the
                // lane.
                foreach (var relation in _relatedTypesToRelationTypes)
                {
                    var connectedShapes = GetConnectedShapes(shape, relation, token, originDiagram);
                    if (connectedShapes?.Count > 0)
                    {
                        // Connected shapes are reduced to the last version of their items, and
                        // nulls are dropped, so lanes group by current entity versions.
                        var connectedItems = connectedShapes.Select(s => token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(s.Item, token))
                                                            .ExcludeNullValues();
                        AddShapeToLaneDictionary(ref laneDictionary, shape, connectedItems);
                        match = true;
                        break;
                    }
                }

                if (!match)
                {
                    // Passing default means the lane is chosen by calling RepresentativeFor with
                    // no entities.
                    AddShapeToLaneDictionary(ref laneDictionary, shape, default);
                }
            }
        }

        /// <summary>
        /// Connections are followed on the origin-diagram copy of the shape when the shape sits on
        /// a layout-controlling diagram. Incoming and outgoing connections are both collected, then
        /// duplicates are removed.
        /// </summary>
        private List<IShape> GetConnectedShapes(IShape shape, KeyValuePair<string, HashSet<string>> relation, ContextToken token, IDiagram originDiagram)
        {
            var allShapes = new List<IShape>();

            var itemShape = shape;

            if (shape.Diagram is IDiagramLayoutControlling)
            {
                itemShape = GetShapeFromOriginDiagram(shape, originDiagram);
            }

            // Sources and targets are searched separately, so each two-step path only follows one
            // direction.
            GetRelatedShapes(shape, relation, token, originDiagram, allShapes, itemShape, s => s.GetSourceShapes());
            GetRelatedShapes(shape, relation, token, originDiagram, allShapes, itemShape, s => s.GetTargetShapes());

            return GetUniqueShapes(allShapes);
        }

        /// <summary>
        /// Finds shapes two connection steps away in one direction. The middle shape must match one
        /// of the relation types and the end shape must match the related type, each by shape type
        /// or by item type. It then repeats the search through the item's association diagram.
        /// </summary>
        private void GetRelatedShapes(IShape shape, KeyValuePair<string, HashSet<string>> relation, ContextToken token, IDiagram originDiagram,
                                    List<IShape> allShapes, IShape itemShape, Func<IShape, IEnumerable<IShape>> relatedShapesGetter)
        {
            foreach (var connShape in relatedShapesGetter.Invoke(itemShape))
            {
                // For example, with relation types {X} and related type R, a path structure→X→R
                // adds the R shape, but structure→X→Y does not.
                if (relation.Value.Any(v => connShape.Type.Equals(v) || connShape.Item?.Type == v))
                {
                    foreach (var subOrgShape in relatedShapesGetter.Invoke(connShape))
                    {
                        if (subOrgShape.Type.Equals(relation.Key) || subOrgShape.Item?.Type == relation.Key)
                        {
                            allShapes.Add(subOrgShape);
                        }
                    }
                }
            }

            // Association Diagram related connections Block-in to Parent
            if (shape.Diagram.IsAssociationDiagram())
            {
                // Shapes already on an association diagram do not branch into another association
                // diagram.
                return;
            }

            var lastVersionEntity = token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(itemShape.Item, token);

            // The association diagram is looked up on the shape's own item first and on the last
            // version entity only when the first lookup fails; if both fail, only the direct
            // connections count.
            if (!shape.Item.TryGetAssociationDiagram(out var associationDiagram) &&
                (lastVersionEntity == null || !lastVersionEntity.TryGetAssociationDiagram(out associationDiagram)))
            {
                return;
            }

            foreach (var shapeAssociatedThings in associationDiagram.GetShapesOf(itemShape.Item))
            {
                // Each association-diagram shape of the same item is searched in full through
                // GetConnectedShapes, and its results are added to this shape's results.
                allShapes.AddRange(GetConnectedShapes(shapeAssociatedThings, relation, token, originDiagram));
            }
        }

        // method to get unique shapes
        private List<IShape> GetUniqueShapes(List<IShape> shapeList)
        {
            // Duplicates are removed using the shapes' own equality, and each shape keeps the
            // position of its first occurrence; the check costs quadratic time in the number of
            // shapes.
            var shapes = new List<IShape>();
            foreach (var shape in shapeList)
            {
                if (!shapes.Contains(shape))
                {
                    shapes.Add(shape);
                }
            }
            return shapes;
        }

        // method to add shape to lane dictionary
        private void AddShapeToLaneDictionary(ref Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneDictionary, IShape shape, IEnumerable<IEntity> connectedItems)
        {
            // The shape goes into the first lane, in enumeration order, that RepresentativeFor
            // accepts for the connected entities and that does not already hold the shape's
            // primary key.
            foreach (var swimlaneInfo in laneDictionary
                                        .Select(lane => lane.Key))
            {
                if (!swimlaneInfo.RepresentativeFor(connectedItems))
                {
                    continue;
                }
                if (laneDictionary[swimlaneInfo].ContainsKey(shape.PrimaryKey))
                {
                    continue;
                }
                // Returning right after the first insert keeps a shape from being added to more
                // than one existing lane.
                laneDictionary[swimlaneInfo][shape.PrimaryKey] = shape;
                return;
            }

            // If no existing lane fits, a new lane is built from the connected entities, with this
            // shape as its only member.
            var containerLane = new SwimLaneInfo(connectedItems.ToList());
            laneDictionary[containerLane] = new Dictionary<IPrimaryKey, IShape>
                                            {
                                                [shape.PrimaryKey] = shape
                                            };
    }
}
}
