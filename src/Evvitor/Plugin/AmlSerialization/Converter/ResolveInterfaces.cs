/*
 * Removes broken interface interaction-point shapes (types containing "_IF") from a diagram and,
 * where possible, reconnects the external side directly. Run first sorts those shapes by whether
 * their source side or their target side lacks a structure-building neighbour, and groups each
 * sorted list by the structure-building shape on the opposite side. Each group's structure shape
 * then decides the outcome. A "RULE" shape is deleted with its connections healed, and the
 * interface's INVALID neighbours take the type of a matching external connection. An "EV" shape
 * leads to deletion of the interface shapes together with their surrounding shapes. The outbound
 * pass runs fully before the inbound pass, which mirrors it with source and target swapped.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class ResolveInterfaces : CustomEntityOperationBase
    {
        private readonly HashSet<string> _itemTypes;

        public ResolveInterfaces(AmlOperationSetting settings)
        {
            // A missing "ItemTypes" setting yields an empty set rather than null, so the field is
            // never null after construction.
            _itemTypes = settings.TryGetValue("ItemTypes", out var setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            var diagram = context as IDiagram;
            if (diagram == null)
            {
                // Returns false for anything but a diagram or when options are null; any other
                // input ends in true, even if nothing was changed.
                return false;
            }

            if (options == null)
            {
                return false;
            }

            // Some star protocol type models contain INTERFACE interaction point shapes in a broken state

            var interactionPointShapesStar = diagram.GetShapes().Where(s => s.Type.Contains("_IF")).ToList();

            // _IF_SOURCE, Look in both directions for any other interaction point shape that's not a star protocol and host it out

            // Case of architecture to external
            // EV_A_IF_SOURCE -> HOST_ARC_SRC -> EV_EXTERN_IF

            var outSources = interactionPointShapesStar
                .Where(s => s.GetConnectedSourceShapes().Any(s1 => ShapeUtility.IsStructureBuilding(s1)) == false)
                .ToList();

            // Shapes with no structure-building neighbour among their connected targets; paired
            // with outSources, which checks the source side.
            var outTargets = interactionPointShapesStar
                .Where(s => s.GetConnectedTargetShapes().Any(s1 => ShapeUtility.IsStructureBuilding(s1)) == false)
                .ToList();

            // A shape with no structure-building neighbour on either side is taken out of both
            // lists, so neither pass touches it; only shapes anchored on exactly one side go on.
            foreach (var shape in outSources.Intersect(outTargets).ToList().DistinctBy(s => s.OriginKey).ToList())
            {
                outSources.Remove(shape);
                outTargets.Remove(shape);
            }

            // Keyed by the primary key of the structure shape each interface points to, so several
            // interface shapes hosted by the same rule are handled together and that rule is
            // deleted only once, e.g. A and B both feeding R give R -> [A, B].
            var removeOutSources = new SortedDictionary<IPrimaryKey, List<IShape>>();
            foreach (var shape in outSources)
            {
                // Only the first structure-building target is used; an interface connected to two
                // structure shapes is grouped under one of them alone.
                var structureShape = shape.GetConnectedTargetShapes().Where(s => ShapeUtility.IsStructureBuilding(s)).FirstOrDefault();
                if (structureShape != null)
                {
                    // The Contains check keeps each interface shape listed at most once per
                    // structure key.
                    if (!removeOutSources.ContainsKey(structureShape.PrimaryKey))
                    {
                        removeOutSources[structureShape.PrimaryKey] = new List<IShape>() {shape};
                    }
                    else if (!removeOutSources[structureShape.PrimaryKey].Contains(shape))
                    {
                        removeOutSources[structureShape.PrimaryKey].Add(shape);
                    }
                }
            }

            foreach (var keyValuePair in removeOutSources)
            {
                // The key is reloaded because a shape deleted earlier in this loop may no longer
                // load; such groups and shapes without an item are skipped.
                var structureShape = keyValuePair.Key.Load() as IShape;
                if (structureShape == null || structureShape.Item == null)
                {
                    continue;
                }

                // We want to transform boundary shapes into structure branches
                // LSC_RULE -> INVALID_HOST_SRC -> EV_EXTERN_IF

                if (structureShape.Item.Type.Contains("RULE"))
                {
                    // Connections are healed before the rule shape is removed from storage, so the
                    // shapes around the rule stay linked once it is gone.
                    structureShape.DeleteAndHealStructureBuildingConnections();

                    diagram.Storage.Delete(structureShape.PrimaryKey);

                    // And fix interface
                    // Conversion does not attempt to fix external shapes on the opposite end
                    IShape externalShape = null;
                    foreach (var shape in keyValuePair.Value)
                    {
                        // The replacement type comes from the first target that is a structure
                        // connection leading to an "EV" item and is not itself INVALID; the search
                        // stops at the first interface in the group that has one.
                        externalShape = shape.GetTargetShapes().FirstOrDefault(e =>
                        {
                            if (e.IsStructureConnection())
                            {
                                if (e.GetTargetShapes().Any(s2 => s2.Item.Type.Contains("EV")))
                                {
                                    return e.Type.Contains("INVALID") == false;
                                }
                            }

                            return false;
                        });

                        if (externalShape != null)
                        {
                            break;
                        }
                    }

                    // With no valid external connection found, the interface shapes stay in place
                    // even though their rule was already deleted.
                    if (externalShape != null)
                    {
                        foreach (var interactionPointShape in keyValuePair.Value)
                        {
                            if (externalShape != null)
                            {
                                foreach (IShape targetShape in interactionPointShape.GetTargetShapes())
                                {
                                    if (targetShape.Type.Contains("INVALID"))
                                    {
                                        // Both the shape type and its item type are copied, so an
                                        // INVALID_HOST_SRC connection becomes the same kind as the
                                        // valid external one.
                                        targetShape.Type = externalShape.Type;
                                        targetShape.Item.Type = externalShape.Item.Type;
                                    }
                                }

                                // The interface shape is deleted only after its neighbours have
                                // been retyped, since retyping walks its target shapes.
                                diagram.Storage.Delete(interactionPointShape.PrimaryKey);
                            }
                        }
                    }
                }
                else if (structureShape.Item.Type.Contains("EV"))
                {
                    foreach (var shape in keyValuePair.Value)
                    {
                        // Corona, source and target shapes are deleted before the interface
                        // itself, so nothing is left hanging off the removed shape.
                        diagram.Storage.Delete(shape.GetCoronaShapes().Concat(shape.GetSourceShapes().Concat(shape.GetTargetShapes())).ToList());
                        diagram.Storage.Delete(shape.PrimaryKey);
                    }
                }
            }

            // _IF_TARGET, Look in both directions for any other interaction point shape that's not a star protocol and host it in

            // Case of external to architecture
            // INVALID_HOST_SRC as host in interaction point shapes
            // EV_EXTERN_IF -> INVALID_HOST_SRC -> EV_A_IF_TARGET -> HOST_ARC_SRC -> ARCHITECTURE

            var removeInSources = new SortedDictionary<IPrimaryKey, List<IShape>>();
            foreach (var shape in outTargets)
            {
                // Mirror of the outbound grouping: the interface is grouped under its first
                // structure-building source shape.
                var structureShape = shape.GetConnectedSourceShapes().Where(s => ShapeUtility.IsStructureBuilding(s)).FirstOrDefault();
                if (structureShape != null)
                {
                    if (!removeInSources.ContainsKey(structureShape.PrimaryKey))
                    {
                        removeInSources[structureShape.PrimaryKey] = new List<IShape>() {shape};
                    }
                    else if (!removeInSources[structureShape.PrimaryKey].Contains(shape))
                    {
                        removeInSources[structureShape.PrimaryKey].Add(shape);
                    }
                }
            }

            // Runs after the outbound pass, so structure shapes deleted there are not found when
            // their key is loaded here.
            foreach (var keyValuePair in removeInSources)
            {
                var structureShape = keyValuePair.Key.Load() as IShape;
                if (structureShape == null || structureShape.Item == null)
                {
                    continue;
                }

                if (structureShape.Item.Type.Contains("RULE"))
                {
                    structureShape.DeleteAndHealStructureBuildingConnections();

                    diagram.Storage.Delete(structureShape.PrimaryKey);

                    // And fix interface
                    // Conversion does not attempt to fix external shapes on the opposite end
                    IShape externalShape = null;
                    foreach (var shape in keyValuePair.Value)
                    {
                        // Searches source shapes instead of targets: a non-INVALID structure
                        // connection whose sources include an "EV" item.
                        externalShape = shape.GetSourceShapes().FirstOrDefault(e =>
                        {
                            if (e.IsStructureConnection())
                            {
                                if (e.GetSourceShapes().Any(s2 => s2.Item.Type.Contains("EV")))
                                {
                                    return e.Type.Contains("INVALID") == false;
                                }
                            }

                            return false;
                        });

                        if (externalShape != null)
                        {
                            break;
                        }
                    }

                    if (externalShape != null)
                    {
                        foreach (var interactionPointShape in keyValuePair.Value)
                        {
                            // Unlike the outbound pass there is no repeated null check here;
                            // externalShape is already known to be set.
                            foreach (IShape sourceShape in interactionPointShape.GetSourceShapes())
                            {
                                if (sourceShape.Type.Contains("INVALID"))
                                {
                                    sourceShape.Type = externalShape.Type;
                                    sourceShape.Item.Type = externalShape.Item.Type;
                                }
                            }

                            diagram.Storage.Delete(interactionPointShape.PrimaryKey);
                        }
                    }
                }
                else if (structureShape.Item.Type.Contains("EV"))
                {
                    // Same removal of surrounding shapes as in the outbound "EV" case.
                    foreach (var shape in keyValuePair.Value)
                    {
                        diagram.Storage.Delete(shape.GetCoronaShapes().Concat(shape.GetSourceShapes().Concat(shape.GetTargetShapes())).ToList());
                        diagram.Storage.Delete(shape.PrimaryKey);
                    }
                }
            }

            return true;
        }
    }
}
