/*
 * Merges duplicate entities that share a value of a configured root attribute into one master
 * entity per group. Both collection Run overloads group candidates in three steps: by runtime
 * class, then by attribute value, then by entity Type. For each group they pick a master,
 * preferring the one whose OriginApp equals the configured origin app and otherwise taking the
 * first. They copy the other entities' attributes onto the master and hand those entities to
 * ConsolidateItems or ConsolidateDiagrams, which move their links and shapes to the master and
 * delete them. The storage overload scans the whole store, while the entity overload starts from
 * given entities and searches storage for the rest.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// This converter will search for root elements with a provided attribute and merge them into one.
    /// </summary>
    public class ConsolidateRootElements : CustomOperationBase
    {
        /// <summary>
        /// Preferred OriginApp for the surviving master; when no entity in a group matches it, the
        /// first entity of the group becomes master.
        /// </summary>
        private string _originApp;
        /// <summary>
        /// When true, attributes of merged entities replace the master's values; when false, they
        /// only fill attribute and culture slots the master lacks.
        /// </summary>
        private bool _overwriteAttributes;
        private HashSet<string> _rootAttributeTypes = new HashSet<string>();
        private OperationSetting _settings;

        /// <summary>
        /// Build a new converter
        /// </summary>
        public ConsolidateRootElements(OperationSetting settings)
        {
            _settings = settings;
            if (_settings == null)
            {
                return;
            }

            // RootAttributeTypes is a split list of attribute types. With no settings it stays
            // empty, so the Run overloads merge nothing.
            _rootAttributeTypes = _settings.TryGetValue("RootAttributeTypes", out var setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
            _originApp = _settings.TryGetValue("OriginApp", out setting) ? setting.Value : string.Empty;
            // Absent key leaves false and a parsable value is used as is. An unparsable value such
            // as "yes" turns overwriting on, because TryParse writes false before the fallback
            // sets true.
            if (_settings.TryGetValue("OverwriteAttributes", out setting) && !bool.TryParse(setting.Value, out _overwriteAttributes))
            {
                _overwriteAttributes = true;
            }
        }

        /// <summary>
        /// Moves a diagram's linked items and shapes onto the master diagram, then deletes the
        /// merged diagram from storage.
        /// </summary>
        private static void ConsolidateDiagrams(IStorage context, IEntity master, IEntity entity)
        {
            var masterD = (IDiagram)master;
            var entityD = (IDiagram)entity;
            // ToList snapshots the links because the loop removes them from the same diagram it
            // enumerates.
            foreach (var item in entityD.GetLinkedItems().ToList())
            {
                entityD.RemoveLinkedItem(item);
                masterD.AddLinkedItem(item);
            }

            foreach (var shape in entityD.GetShapes().ToList())
            {
                // Reassigning Diagram moves each shape onto the master; the snapshot keeps
                // enumeration apart from that change.
                shape.Diagram = masterD;
            }

            // Deletion comes last, after every link and shape has left the entity.
            context.Delete(entity.PrimaryKey);
        }

        /// <summary>
        /// Moves an item's shapes, relationships and linked diagrams onto the master item, then
        /// deletes the merged item.
        /// </summary>
        private static void ConsolidateItems(IStorage context, IEntity master, IEntity entity)
        {
            var masterI = (IItem)master;
            var entityI = (IItem)entity;
            foreach (var shape in entityI.GetShapes().ToList())
            {
                shape.Item = masterI;
            }

            // Relationships are rewired from both ends: each neighbour drops its link to the
            // merged item and gains one to the master, for target and source links alike.
            foreach (var targetItem in entityI.GetTargetItems().ToList())
            {
                targetItem.RemoveSourceItem(entityI);
                targetItem.AddSourceItem(masterI);
            }

            foreach (var sourceItem in entityI.GetSourceItems().ToList())
            {
                sourceItem.RemoveTargetItem(entityI);
                sourceItem.AddTargetItem(masterI);
            }

            // Linked diagrams are moved from the merged item to the master.
            foreach (var targetDiagram in entityI.GetLinkedDiagrams().ToList())
            {
                entityI.RemoveLinkedDiagram(targetDiagram);
                masterI.AddLinkedDiagram(targetDiagram);
            }

            context.Delete(entity.PrimaryKey);
        }

        /// <summary>
        /// Merges across the whole storage for every configured attribute type.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Optional; without a release behaviour, the container origin-key reset after each
            // merged group is skipped.
            var releasebehaviour = storage.GetFromApplicationLayerStorage<Configuration.Behaviours>(als => als.Context.Behaviours)?.ReleaseBehaviour;
            foreach (var attributeType in _rootAttributeTypes)
            {
                var allFoundObjects = storage.FindEntities(attributeType, System.Globalization.CultureInfo.InvariantCulture, string.Empty, filter: null, lastVersionStrategy: LastVersionStrategy.DetectFromRole, permissionType: PermissionType.None);

                Dictionary<string, List<IEntity>> found = new Dictionary<string, List<IEntity>>();
                foreach (var obj in allFoundObjects)
                {
                    // First grouping level is the runtime class name, so entities of different
                    // classes are never merged together.
                    found.GetOrAdd(obj.GetType().Name, new List<IEntity>()).Add(obj);
                }

                foreach (var groups in found)
                {
                    Dictionary<object, List<IEntity>> values = new Dictionary<object, List<IEntity>>();
                    foreach (var group in groups.Value)
                    {
                        // Second level is the attribute value in the invariant culture; dictionary
                        // key equality decides which values are the same.
                        values.GetOrAdd(group.GetAttributeValue(attributeType, System.Globalization.CultureInfo.InvariantCulture), new List<IEntity>()).Add(group);
                    }

                    foreach (var key in values.Keys)
                    {
                        // Third level is the entity Type string; only entities equal on all three
                        // levels are merged.
                        Dictionary<string, List<IEntity>> types = new Dictionary<string, List<IEntity>>();
                        foreach (var group in values[key])
                        {
                            if (!types.ContainsKey(group.Type))
                            {
                                types[group.Type] = new List<IEntity>();
                            }

                            types[group.Type].Add(group);
                        }

                        foreach (var elements in types.Values)
                        {
                            // A group of one has nothing to merge.
                            if (elements.Count() <= 1)
                            {
                                continue;
                            }

                            // Example: three entities with OriginApp "X", "P", "P" and _originApp
                            // "P" make the second one master; the first and third are merged into
                            // it and deleted.
                            var master = elements.FirstOrDefault(x => x.OriginApp == _originApp) ?? elements.FirstOrDefault();
                            if (master == null)
                            {
                                continue;
                            }

                            foreach (var entity in elements)
                            {
                                if (entity.Equals(master))
                                {
                                    continue;
                                }

                                foreach (var attribute in entity.GetAttributes(null, null))
                                {
                                    // Per attribute and culture, overwrite off keeps a master
                                    // value and only fills missing ones; attributes the master
                                    // cannot hold are dropped either way.
                                    if (_overwriteAttributes || master.GetAttribute(attribute.Type, attribute.Culture) == null)
                                    {
                                        if (master.IsAttributePossible(attribute.Type))
                                        {
                                            master.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                                        }
                                    }
                                }

                                // Only item-with-item or diagram-with-diagram pairs are rewired
                                // and deleted; other pairs only get the attribute copy.
                                if (entity is IItem && master is IItem)
                                {
                                    ConsolidateItems(storage, master, entity);
                                }
                                else if (entity is IDiagram && master is IDiagram)
                                {
                                    ConsolidateDiagrams(storage, master, entity);
                                }
                            }

                            // Runs once per merged group, after all its entities have been
                            // consolidated.
                            releasebehaviour?.ResetAllContainerOriginKeyAttributes(master);
                        }
                    }
                }
            }

            // Returns true whether or not anything was merged.
            return true;
        }

        /// <summary>
        /// Returns false for an empty sequence; otherwise merges groups found among the given
        /// entities and returns true.
        /// </summary>
        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            if (entities.IsEmpty())
            {
                return false;
            }

            // The first entity's storage is passed to the consolidate helpers for deletion.
            var storage = entities.First().Storage;
            foreach (var attributeType in _rootAttributeTypes)
            {
                Dictionary<string, List<IEntity>> found = new Dictionary<string, List<IEntity>>();
                foreach (var entity in entities)
                {
                    // Entities lacking the attribute in the invariant culture are not candidates.
                    if (entity.GetAttribute(attributeType, System.Globalization.CultureInfo.InvariantCulture) != null)
                    {
                        found.GetOrAdd(entity.GetType().Name, new List<IEntity>()).Add(entity);
                    }
                }

                foreach (var groups in found)
                {
                    Dictionary<object, List<IEntity>> values = new Dictionary<object, List<IEntity>>();
                    foreach (var group in groups.Value)
                    {
                        values.GetOrAdd(group.GetAttributeValue(attributeType, System.Globalization.CultureInfo.InvariantCulture), new List<IEntity>()).Add(group);
                    }

                    // Only string values are processed, because the value doubles as the storage
                    // search pattern.
                    foreach (var key in values.Keys.OfType<string>())
                    {
                        HashSet<string> types = new HashSet<string>();
                        foreach (var group in values[key])
                        {
                            // A merge starts at the second entity with the same type and key; the
                            // storage is then searched for the key, and of the entities found only
                            // those whose attribute equals the key are kept, since the search also
                            // matches values that merely contain it.
                            if (types.Contains(group.Type))
                            {
                                var matchingEntities = group.Storage.FindEntities(
                                    group.GetEntityType().YieldThis(),
                                    itemKindFilter: null,
                                    typeStringFilter: group.Type.YieldThis(),
                                    attributeTypeStringFilter: attributeType.YieldThis(),
                                    cultureFilter: System.Globalization.CultureInfo.InvariantCulture.YieldThis(),
                                    searchPattern: key,
                                    paging: null,
                                    contextToken: null,
                                    prependWildcard: null,
                                    lastVersionStrategy: LastVersionStrategy.DetectFromRole,
                                    permissionType: PermissionType.None)
                                    .Where(e => key.Equals(e.GetAttributeValue(attributeType, System.Globalization.CultureInfo.InvariantCulture))).ToList();
                                // Fewer than two exact matches leaves nothing to merge.
                                if (matchingEntities.OneOrEmpty())
                                {
                                    continue;
                                }

                                // The master is chosen by the same rule as in the storage
                                // overload.
                                var master = matchingEntities.FirstOrDefault(x => x.OriginApp == _originApp) ?? matchingEntities.FirstOrDefault();
                                if (master == null)
                                {
                                    continue;
                                }

                                foreach (var entity in matchingEntities)
                                {
                                    if (entity.Equals(master))
                                    {
                                        continue;
                                    }

                                    // Same copy rule as the storage overload: overwrite, or fill
                                    // only missing slots, and skip attributes the master cannot
                                    // hold.
                                    foreach (var attribute in entity.GetAttributes(null, null))
                                    {
                                        if (_overwriteAttributes || master.GetAttribute(attribute.Type, attribute.Culture) == null)
                                        {
                                            if (master.IsAttributePossible(attribute.Type))
                                            {
                                                master.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                                            }
                                        }
                                    }

                                    if (entity is IItem && master is IItem)
                                    {
                                        ConsolidateItems(storage, master, entity);
                                    }
                                    else if (entity is IDiagram && master is IDiagram)
                                    {
                                        ConsolidateDiagrams(storage, master, entity);
                                    }
                                }
                            }

                            // The Type is recorded after the check, so the first entity of a Type
                            // only marks it and the second triggers the search. For example, with
                            // value "K" on e1 and e2 of Type "T", e2 starts the merge.
                            types.Add(group.Type);
                        }
                    }
                }
            }

            return true;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // A single entity never shows its Type twice within a group, so this call starts no
            // merge and returns true.
            return Run(entity.YieldThis(), options);
        }
    }
}
