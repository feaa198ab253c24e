/*
 * Brings a variant diagram's structural shapes and their connections in line with a master
 * diagram, records the version numbers of release-cycle elements, and filters entity sets by
 * variant and user access. UpdateVariantFlow compares the two diagrams by base shape key, copies
 * shapes found only in the master, and removes shapes found only in the variant. It then rebuilds
 * the variant's structure connections from the master's and cuts the connections of localized
 * shapes that no longer exist in the master. When a simulation result is passed, it records a
 * message for each kind of pending change instead of changing that part. SetVersion writes version
 * attributes to an entity and raises the maximum version stored on its holding container. The
 * extension class applies the behaviour's variant and permission checks to entity sequences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Services
{
    public abstract partial class ReleaseCycleBehaviourBase : BehaviourBase
    {
        #region Private Methods

        /// <summary>
        /// When simulation is non-null the pass is a dry run: for each category with pending
        /// changes, a message is appended and the data flag is set instead of changing the diagram.
        /// Categories with nothing pending fall through to their normal branch, which then loops
        /// over an empty list.
        /// </summary>
        private void UpdateVariantFlow(ContextToken token, IDiagram variantDiagram, IDiagram masterDiagram, OperationDataResult<bool> simulation = null)
        {
            // A diagram whose flow is localized is left as it is, and so is a call without both
            // diagrams.
            if (variantDiagram == null || masterDiagram == null || IsFlowLocalized(variantDiagram))
            {
                return;
            }

            var storage = token.Context.Storage;
            var simulate = simulation != null;
            // Only structure buildings and structure connections are compared, grouped by base
            // shape key, so one key can hold several shapes.
            var variantShapesDict = variantDiagram.GetShapes()
                .Where(s => ShapeUtility.IsStructureBuilding(s) || ShapeUtility.IsStructureConnection(s))
                .GroupBy(s => GetBaseShapeKey(s))
                .ToDictionary(g => g.Key, g => g.AsEnumerable().ToList());
            var masterShapesDict = masterDiagram.GetShapes()
                .Where(s => ShapeUtility.IsStructureBuilding(s) || ShapeUtility.IsStructureConnection(s))
                .GroupBy(s => GetBaseShapeKey(s))
                .ToDictionary(g => g.Key, g => g.AsEnumerable().ToList());

            // Shapes whose key exists only in the master are new, and shapes whose key exists only
            // in the variant are deleted. Deleted shapes are then split by their element-localized
            // flag into missing shapes, which are removed, and old localized shapes, which only
            // lose their connections.
            var newShapes = masterShapesDict
                .Where(kvp => !variantShapesDict.ContainsKey(kvp.Key))
                .SelectMany(kvp => kvp.Value)
                .ToList();
            var deletedShapes = variantShapesDict
                .Where(kvp => !masterShapesDict.ContainsKey(kvp.Key))
                .SelectMany(kvp => kvp.Value)
                .ToList();

            var missingShapes = deletedShapes
                .Where(x => !IsElementLocalized(x))
                .ToList();
            var oldLocalizedShapes = deletedShapes
                .Where(x => IsElementLocalized(x))
                .ToList();

            var changedShapes = variantShapesDict
                .Where(kvp => masterShapesDict.ContainsKey(kvp.Key))
                .SelectMany(kvp => kvp.Value)
                .Where(x => !IsElementLocalized(x))
                .ToList();

            if (simulate && newShapes.IsNotEmpty())
            {
                var num = newShapes.Count();
                simulation.SetData(true);
                simulation.AppendFormat(Resources.Info_UpdateVariant_NewShapes, num);
                simulation.SetType(OperationResultType.Success);
            }
            else
            {
                // The loop body runs only when there is no simulation or nothing is new, so
                // simulation is null inside it. Shapes are copied in descending item-kind order.
                foreach (var masterShape in newShapes.OrderByDescending(x => x.Item.Kind))
                {
                    // Connections, and structure buildings that are not interface shapes, take the
                    // buildings-only copy path with no item passed. Every other shape passes the
                    // master's item to CopyTo.
                    var buildingsOnly = masterShape.Item.Kind == ItemKind.CXN || ShapeUtility.IsStructureBuilding(masterShape) && !ShapeUtility.IsInterfaceShape(masterShape);
                    var shapeCopy = storage.CopyTo(storage, masterShape, buildingsOnly ? null : masterShape.Item, variantDiagram, new StorageCopyOptions(token.User)
                    {
                        ReadOnlyCollectionContext = ReadOnlyCollectionContext.All,
                        ReadOnlyContext = ReadOnlyContext.All,
                        EventLog = token.Context.EventLog
                    }, buildingsOnly);

                    if (buildingsOnly)
                    {
                        // Copies on the buildings-only path are marked as not element-localized.
                        shapeCopy.Item.SetAttributeValue("application/x-attribute.release-cycle.is-element-localized", CultureInfo.InvariantCulture, false, null);
                    }

                    //Also copy child diagram and link it to the copied item.
                    var childDiagram = masterShape.GetChildDiagram(null, token);
                    // A child diagram is copied only for buildings-only copies, and without its
                    // shapes. The copy is marked as neither element- nor flow-localized and is
                    // then linked to the new item.
                    if (childDiagram != null && buildingsOnly)
                    {
                        //Note: Only shallow copy the child diagram.
                        var childCopy = storage.CopyToWithoutShapes(storage, childDiagram, new StorageCopyOptions(token.User)
                        {
                            ReadOnlyCollectionContext = ReadOnlyCollectionContext.All,
                            ReadOnlyContext = ReadOnlyContext.All,
                            EventLog = token.Context.EventLog
                        });
                        childCopy.SetAttributeValue("application/x-attribute.release-cycle.is-element-localized", CultureInfo.InvariantCulture, false, null);
                        childCopy.SetAttributeValue("application/x-attribute.release-cycle.is-flow-localized", CultureInfo.InvariantCulture, false, null);
                        childCopy.AddLinkedItem(shapeCopy.Item);
                    }

                    UpdateLocalCorona(simulation, shapeCopy, masterShape);
                }
            }

            //Shapes exist in variant only --> delete.
            if (simulate && missingShapes.IsNotEmpty())
            {
                var num = missingShapes.Count();
                simulation.SetData(true);
                simulation.AppendFormat(Resources.Info_UpdateVariant_MissingShapes, num);
                simulation.SetType(OperationResultType.Success);
            }
            else
            {
                // Connections are deleted first, so the later deletion of buildings and their
                // corona shapes runs after the connections have been removed.
                var cxns = missingShapes.Where(x => x?.Item.Kind == ItemKind.CXN).ToList();
                var notCxns = missingShapes.Where(x => x.Item?.Kind != ItemKind.CXN).ToList();
                foreach (var missingShape in cxns)
                {
                    missingShape.DeleteCxn();
                }

                foreach (var missingShape in notCxns)
                {
                    // Corona shapes go first: corona edges are removed as connections and every
                    // other corona shape is deleted from storage by primary key.
                    var corona = missingShape.GetCoronaShapes();
                    foreach (var c in corona)
                    {
                        if (c.IsCoronaEdge())
                        {
                            c.DeleteCxn();
                        }
                        else
                        {
                            storage.Delete(c.PrimaryKey);
                        }
                    }

                    // Interface shapes, shapes without a proxy, and shapes the facet data source
                    // declines to remove are deleted straight from storage. All others are removed
                    // through the data source.
                    var ve = ProxyBase.Get(token.Context, missingShape, null);

                    if (ShapeUtility.IsInterfaceShape(missingShape) || ve == null || !token.FacetView.DataSource.CanRemove(token, ve))
                    {
                        storage.Delete(missingShape.PrimaryKey);
                    }
                    else
                    {
                        token.FacetView.DataSource.Remove(token, ve);
                    }
                }
            }

            //Shapes exists --> delete structure connections, go on with non-structure connections.

            var structureConnections = variantDiagram.GetShapes()
                .Where(s => s.Item?.Kind == ItemKind.CXN && masterShapesDict.ContainsKey(GetBaseShapeKey(s)) && masterShapesDict[GetBaseShapeKey(s)]
                    .Any(m => ShapeUtility.IsStructureConnection(m))).ToList();
            // The set covers structure shapes plus any variant connection whose base key maps to a
            // master group containing a structure connection.
            var variantStructure = variantDiagram.GetShapes()
                .Where(s => ShapeUtility.IsStructureBuilding(s) || ShapeUtility.IsStructureConnection(s) || structureConnections.Contains(s)).ToList();
            // Each variant shape maps to the first master shape with the same base key. For
            // example, key K with master group [m1, m2] maps to m1, and variant shapes with no
            // master key are dropped.
            var variantToMaster = variantStructure
                .Select(s => new
                {
                    VariantShape = s,
                    MasterShape = masterShapesDict.ContainsKey(GetBaseShapeKey(s))
                        ? masterShapesDict[GetBaseShapeKey(s)].FirstOrDefault()
                        : null
                })
                .Where(s => s.MasterShape != null)
                .ToDictionary(s => s.VariantShape, s => s.MasterShape);

            // When several variant shapes share a base key and map to the same master shape,
            // this reverse map keeps the first of those variant shapes.
            var masterToVariant = variantToMaster.GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.First().Key);
            // In a simulation, the first pair with differing connections records one
            // changed-connections message and stops the loop. For example, variant targets A and B
            // against master targets A', B' and C' differ by count. Without simulation, all
            // structure targets of the variant shape are removed and replaced by the variant
            // counterparts of the master's targets.
            foreach (var kv in variantToMaster.OrderByDescending(x => x.Value.Item.Kind))
            {
                var variantShape = kv.Key;
                var masterShape = kv.Value;

                var variantConncections = variantShape.GetTargetShapes().Where(s => ShapeUtility.IsStructureBuilding(s) || ShapeUtility.IsStructureConnection(s));
                var masterConncections = masterShape.GetTargetShapes().Where(s => ShapeUtility.IsStructureBuilding(s) || ShapeUtility.IsStructureConnection(s));

                if (simulate)
                {
                    if (variantConncections.Count() != masterConncections.Count() || variantConncections.Any(t => !variantToMaster.ContainsKey(t)))
                    {
                        simulation.SetData(true);
                        simulation.AppendFormat(Resources.Info_UpdateVariant_ChangedConnections);
                        simulation.SetType(OperationResultType.Success);
                        break;
                    }

                    continue;
                }

                foreach (var conncection in variantConncections)
                {
                    variantShape.RemoveTargetShape(conncection);
                }

                foreach (var statement in masterConncections.OrderByDescending(x => x.Item.Kind))
                {
                    // masterToVariant must hold every master target. A target with no variant
                    // counterpart makes the indexer throw KeyNotFoundException.
                    variantShape.AddTargetShape(masterToVariant[statement]);
                    variantShape.Item.AddTargetItem(masterToVariant[statement].Item);
                }
            }

            // This return ends a simulation that has old localized shapes before the z-index step,
            // so that step runs only when this branch is not taken.
            if (simulate && oldLocalizedShapes.IsNotEmpty())
            {
                var num = oldLocalizedShapes.Count();
                simulation.SetData(true);
                simulation.AppendFormat(Resources.Info_UpdateVariant_OldLocalizedShape, num);
                simulation.SetType(OperationResultType.Success);
                return;
            }
            else
            {
                foreach (var localizedShape in oldLocalizedShapes)
                {
                    // Old localized shapes stay in the diagram. A connection is removed itself,
                    // while a building loses all structure connections among both its target and
                    // its source shapes.
                    if (localizedShape.Item?.Kind == ItemKind.CXN)
                    {
                        localizedShape.DeleteCxn();
                    }
                    else
                    {
                        var conncections = localizedShape.GetTargetShapes().Where(s => ShapeUtility.IsStructureBuilding(s) || ShapeUtility.IsStructureConnection(s));
                        var connections = localizedShape.GetSourceShapes().Where(s => ShapeUtility.IsStructureBuilding(s) || ShapeUtility.IsStructureConnection(s));
                        foreach (var conncection in conncections)
                        {
                            conncection.DeleteCxn();
                        }

                        foreach (var conncection in connections)
                        {
                            conncection.DeleteCxn();
                        }
                    }
                }
            }

            //Integrate zIndex as non 'Struktur' shapes as well
            UpdateLocalZIndices(variantDiagram, masterDiagram, simulation);
        }

        #endregion Private Methods

        #region Protected Internal Methods

        /// <summary>
        ///     Sets the major and minor version information of <paramref name="entity" />.
        /// </summary>
        /// <param name="majorVersion">The major version number.</param>
        /// <param name="minorVersion">The minor version number.</param>
        /// <exception cref="ParameterException"><paramref name="entity" /> is <see langword="null" />.</exception>
        protected internal void SetVersion(IEntity entity, int majorVersion, int minorVersion)
        {
            // Only a null entity throws. Every other early return below leaves the entity
            // unchanged without reporting why.
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(this.SetVersion));
            }

            var storage = Context.Storage;
            var method = Context.Method;
            var entityType = MethodHelper.FindEntityType(method, entity);

            // Nothing is written when the entity has no type in the current method, no
            // release-cycle element type, or a type that does not support versions.
            if (entityType == null)
            {
                return;
            }

            // Check that the element does have a release cycle element type
            var etype = this.GetReleaseCycleElementType(entity);
            if (etype == null)
            {
                return;
            }

            if (!etype.SupportsVersions)
            {
                return;
            }

            // Set the version information to the specified element.
            if (entityType.AttributeTypes.ContainsKey(this.AttributeMajorVersion))
            {
                // Each number is written only when the entity type declares that attribute, so a
                // type may receive one of the two, both or neither.
                entity.SetAttributeValue(this.AttributeMajorVersion, majorVersion);
            }

            if (entityType.AttributeTypes.ContainsKey(this.AttributeMinorVersion))
            {
                entity.SetAttributeValue(this.AttributeMinorVersion, minorVersion);
            }

            // Update latest version attribute if necessary.
            this.UpdateLatestVersionAttributes(entity);

            // Find ancestors of the specified element. The actual version is set as an attribute to those ancestors.
            IItem holdingContainer = this.GetVersionContainer(entity) ?? this.GetElementContainer(entity);

            // The version container is preferred and the element container is the fallback. With
            // neither, only the entity's own attributes are updated.
            if (holdingContainer == null)
            {
                return;
            }

            // Version compares major, then minor. With a stored maximum of 2.3, a new 2.1 returns
            // here while 3.0 writes 3 and 0. A null maximum compares as lower, so the new version
            // is written. Negative numbers make the Version constructor throw.
            var newVersion = new Version(majorVersion, minorVersion);
            Version maxVersion = this.GetVersion(holdingContainer);

            // Only changes maxVersion if the new version is actually greater then the old one.
            if (newVersion <= maxVersion)
            {
                return;
            }

            // Set maximum major and minor versions in that version holder
            holdingContainer.SetAttributeValue("application/x-attribute.release-cycle.max-major-version", majorVersion);
            // Major and minor are written as a pair, so the stored maximum always comes from one
            // call.
            holdingContainer.SetAttributeValue("application/x-attribute.release-cycle.max-minor-version", minorVersion);
        }

        #endregion Protected Internal Methods

        /// <summary>
        ///     Defines an object to synchronize several threads.
        /// </summary>
        private static object _syncRoot = new object();

        #region Public Types

        /// <summary>
        ///     Defines, what entities are to be deleted.
        /// </summary>
        public enum DeletionMode
        {
            None = 0,
            ElementContainer = 1,
            VersionContainer = 2,
            Version = 3,
            All = 4,
            Single = 5
        }

        /// <summary>
        ///     Defines the modes of the freeze/thaw operation.
        /// </summary>
        public enum FixateMode
        {
            Freeze = 0,
            Thaw = 1
        }

        /// <summary>
        ///     Defines the containers which are to be created with automatic versioning.
        /// </summary>
        public class Containers
        {
            public IEntity VariantHoldingContainer { get; set; }

            public IEntity VersionHoldingContainer { get; set; }
        }

        #endregion Public Types
    }

    /// <summary>
    /// Both filters treat a null sequence as empty and evaluate their predicates lazily, when the
    /// result is enumerated.
    /// </summary>
    public static class ReleaseCycleBehaviourBaseExtensions
    {
        #region Public Methods

        /// <summary>
        /// With no behaviour the predicate yields false, so every entity is excluded.
        /// </summary>
        public static IEnumerable<IEntity> OfVariant(this IEnumerable<IEntity> entities, ReleaseCycleBehaviourBase releaseBehaviour, VariantMetaData variantMetaData = null) =>
            entities?.Where(e => releaseBehaviour?.IsOfVariant(e, variantMetaData) ?? false) ?? Enumerable.Empty<IEntity>();

        /// <summary>
        /// A null user or behaviour yields an empty sequence. Entities without a release-cycle
        /// type, or whose type does not support variants, always pass. Only variant-capable
        /// entities are checked for process-variant access by the user.
        /// </summary>
        public static IEnumerable<IEntity> WithPermissions(this IEnumerable<IEntity> entities, ReleaseCycleBehaviourBase releaseBehaviour, IUser user)
        {
            if (entities == null || releaseBehaviour == null || user == null)
            {
                return Enumerable.Empty<IEntity>();
            }

            return entities.Where(e =>
            {
                var releaseCycleType = releaseBehaviour.GetReleaseCycleElementType(e);
                if (releaseCycleType == null)
                {
                    return true;
                }

                if (!releaseCycleType.SupportsVariants)
                {
                    return true;
                }

                return releaseBehaviour.IsAccessibleProcessVariant(e, user);
            });
        }

        #endregion Public Methods
    }
}
