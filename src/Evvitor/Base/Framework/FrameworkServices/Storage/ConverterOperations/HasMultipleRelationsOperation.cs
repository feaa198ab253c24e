/*
 * Answers whether an item or shape has more than one relation two steps away, without changing
 * storage. For each predecessor of the context that matches RelationType, it collects that
 * predecessor's own predecessors; successors are handled the same way. Collected entities are
 * filtered by RelatedType and the structure-building setting. Run returns true when more than one
 * entity was collected over both directions. Direction flags and filters are read once from
 * settings in the constructor.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    using FrameworkServices.Utilities;

    /// <summary>
    /// Sollen verschiedene Items mehr als eine Predecessor-Relation haben können?
    /// </summary>
    public class HasMultipleRelationsOperation : CustomEntityOperationBase
    {
        /// <summary>
        /// Kept after construction, but only the constructor reads it.
        /// </summary>
        private OperationSetting _settings;

        public HasMultipleRelationsOperation(OperationSetting settings)
        {
            _settings = settings;
            if (_settings != null)
            {
                // A missing key or missing settings gives false for both direction flags. With no
                // settings at all, Run collects nothing and returns false.
                IncludePredecessors = _settings.TryGetValue("IncludePredecessors", out var svalue) && svalue.GetValue<bool>();
                IncludeSuccessors = _settings.TryGetValue("IncludeSuccessors", out svalue) && svalue.GetValue<bool>();
                // Tri-state: null when not configured, which turns off the structure-building
                // filter.
                StructureBuilding = _settings.TryGetValue("StructureBuilding", out svalue) ? svalue.GetValue<bool>() : (bool?)null;
                // Both type filters are null when absent, which turns that filter off.
                RelatedType = _settings.TryGetValue("RelatedType", out svalue) ? svalue.Value : null;
                RelationType = _settings.TryGetValue("RelationType", out svalue) ? svalue.Value : null;
            }
        }
        /// <summary>
        /// Predecessor von non Service-Building Items anschauen? False wird angenommen falls nicht konfiguriert wurde
        /// </summary>
        public bool IncludePredecessors { get; }
        /// <summary>
        /// Successor von non Service-Building Items anschauen? False wird angenommen falls nicht konfiguriert wurde
        /// </summary>
        public bool IncludeSuccessors { get; }

        /// <summary>
        /// Type von Items auf die zu überprüfen ist mit welchen eine Relation besteht
        /// </summary>
        public string RelatedType { get; }

        /// <summary>
        /// Type des Items zu überprüfen ist.
        /// </summary>
        public string RelationType { get; }
        /// <summary>
        /// Ist es ein Serivce-Building. Falls nicht konfiguriert, wird unabhängig von diesem Status nach referenzen gesucht
        /// </summary>
        public bool? StructureBuilding { get; }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Only items and shapes are evaluated; anything else returns false.
            if (!(context is IItem || context is IShape))
            {
                return false;
            }

            // A single list is shared by both directions. One accepted predecessor-side entry plus
            // one accepted successor-side entry already make a count of 2, so Run returns true.
            List<IEntity> relations = new List<IEntity>();
            if (IncludePredecessors)
            {
                // GetRelatedEntities is called with the same arguments on both steps: first for
                // the context, then for each accepted predecessor.
                var predecessors = StorageUtility.GetRelatedEntities(context, RelationTypes.Predecessor, 1, false);
                foreach (var predecessor in predecessors)
                {
                    if (RelationType != null)
                    {
                        // First-step filter. A null Type is compared as an empty string, so it
                        // never matches a configured RelationType.
                        if (!RelationType.Equals(predecessor.Type ?? string.Empty))
                        {
                            continue;
                        }
                    }
                    var preds = StorageUtility.GetRelatedEntities(predecessor, RelationTypes.Predecessor, 1, false);
                    foreach (var pred in preds)
                    {
                        // When this condition is false, the entity is added directly. When it is
                        // true, only shapes are tested further, and entities that are not shapes
                        // are still added. Example: RelatedType "A", StructureBuilding null, and
                        // an item of type "B" gives a true condition, but the item is not a shape,
                        // so it is added.
                        if ((RelatedType != null && !RelatedType.Equals(pred.Type ?? string.Empty)) || StructureBuilding != null)
                        {
                            if (pred is IShape)
                            {
                                // A shape is counted only if it is structure building and
                                // StructureBuilding is true. With a mismatched RelatedType and a
                                // null StructureBuilding, a structure-building shape is skipped.
                                if (!ShapeUtility.IsStructureBuilding((IShape)pred))
                                {
                                    continue;
                                }
                                else
                                {
                                    if (StructureBuilding != true)
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                        // No duplicate check is made. An entity reached through two different
                        // predecessors is added, and counted, twice.
                        relations.Add(pred);
                    }

                }
            }
            if (IncludeSuccessors)
            {
                // Successor branch; it uses the same filter rules as the predecessor branch above.
                var successors = StorageUtility.GetRelatedEntities(context, RelationTypes.Successor, 1, false);
                foreach (var successor in successors)
                {
                    if (RelationType != null)
                    {
                        if (!RelationType.Equals(successor.Type ?? string.Empty))
                        {
                            continue;
                        }
                    }
                    var sucss = StorageUtility.GetRelatedEntities(successor, RelationTypes.Successor, 1, false);
                    foreach (var succ in sucss)
                    {
                        // Same shape-only filtering as the predecessor branch: a shape is kept
                        // only if it is structure building and StructureBuilding is true.
                        if ((RelatedType != null && !RelatedType.Equals(succ.Type ?? string.Empty)) || StructureBuilding != null)
                        {
                            if (succ is IShape)
                            {
                                if (!ShapeUtility.IsStructureBuilding((IShape)succ))
                                {
                                    continue;
                                }
                                else
                                {
                                    if (StructureBuilding != true)
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                        relations.Add(succ);
                    }

                }
            }

            // Example: two accepted entries gives true; exactly one or none gives false.
            return relations.Count > 1;
        }
    }
}
