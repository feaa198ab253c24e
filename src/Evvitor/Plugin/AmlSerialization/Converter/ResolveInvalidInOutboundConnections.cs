/*
 * Keeps a shape's structure connections within the inbound and outbound limits of its diagram
 * shape reference. When one side has too many, the connections on that side are merged through a
 * newly created rule item and shape, taken from the two required settings. The single-entity Run
 * decides whether merging is needed and CombineConnections rebuilds the wiring; the collection
 * overload applies this to every shape and reports whether any changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    public class ResolveInvalidInOutboundConnections : CustomEntityOperationBase
    {
        private readonly IMethod _method;
        private readonly string _ruleItemType;
        private string _ruleShapeType;

        /// <summary>
        /// Both settings are required; a missing one throws ArgumentException during construction
        /// rather than failing later during Run.
        /// </summary>
        public ResolveInvalidInOutboundConnections(IContext context, AmlOperationSetting settings)
        {
            if (!settings.TryGetValue("RuleItemType", out var setting))
            {
                throw new ArgumentException("The Setting 'RuleItemType' must be passed.");
            }

            _ruleItemType = setting.Value;

            if (!settings.TryGetValue("RuleShapeType", out setting))
            {
                throw new ArgumentException("The Setting 'RuleShapeType' must be passed.");
            }

            _ruleShapeType = setting.Value;

            _method = context.Method;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var shape = entity as IShape;
            if (shape == null)
            {
                return false;
            }

            // Shapes without a diagram shape reference in the current method carry no limits, so
            // they are left unchanged.
            var shapeRef = MethodHelper.GetDiagramShapeReference(_method, shape);
            if (shapeRef == null)
            {
                return false;
            }

            // Check that max inbound and outbound are respected

            var inbound = GetInbound(shape);
            // Only connections that pass IsStructureConnection are counted, on the source side for
            // inbound and on the target side for outbound.
            var outbound = GetOutbound(shape);

            var changed = false;

            // If switching is allowed, merging only happens when swapping directions would not fit
            // either, e.g. MaxInbound 1, MaxOutbound 3, inbound 2, outbound 1: inbound 2 fits
            // within MaxOutbound 3, so nothing is merged.
            if (inbound > shapeRef.MaxInbound)
            {
                if (shapeRef.InOutboundSwitchAllowed == false ||
                    (inbound > shapeRef.MaxOutbound && outbound > shapeRef.MaxInbound))
                {
                    // Correct connections
                    changed = CombineConnections(
                        shape.GetSourceShapes().Where(c => c.IsStructureConnection()).ToList(),
                        shape.Storage);

                    // Recalculate inbound for outbound logic
                    inbound = GetInbound(shape);
                }
            }

            // Uses the inbound count recalculated above, so a successful inbound merge can remove
            // the need for outbound merging.
            if (outbound > shapeRef.MaxOutbound)
            {
                if (shapeRef.InOutboundSwitchAllowed == false ||
                    (outbound > shapeRef.MaxInbound && inbound > shapeRef.MaxOutbound))
                {
                    // Correct connections
                    changed = CombineConnections(
                        shape.GetTargetShapes().Where(c => c.IsStructureConnection()).ToList(),
                        shape.Storage) || changed;
                }
            }

            return changed;
        }

        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            var changed = false;

            foreach (var shape in entities.OfType<IShape>())
            {
                // Run comes first in the expression so every shape is processed; "changed ||
                // Run(...)" would stop after the first change.
                changed = Run(shape, options) || changed;
            }

            return changed;
        }

        /// <summary>
        /// Merges only a fan-out from one shared source or a fan-in to one shared target; if both
        /// sides or neither side hold a single shape, the connections are left untouched and false
        /// is returned.
        /// </summary>
        private bool CombineConnections(List<IShape> connections, IStorage storage)
        {
            var sources = connections.SelectMany(c => c.GetSourceShapes()).Distinct().ToList();
            var targets = connections.SelectMany(c => c.GetTargetShapes()).Distinct().ToList();

            // Only one source shape
            // Create rule shape
            // Reestablish connections
            if (targets.One() == false &&
                sources.One())
            {
                // Single() throws unless the source list holds exactly one shape, so this branch
                // relies on One() having confirmed that.
                var source = sources.Single();

                // The item kind comes from the configured item type, with OBJ as the fallback when
                // that type is not found.
                var item = storage.CreateTransientItem(
                    MethodHelper.GetItemType(_method, _ruleItemType)?.DefaultKind ?? ItemKind.OBJ);
                item.Type = _ruleItemType;
                storage.StoreWithDependencies(item);

                // The rule shape is placed on the same diagram as the shared source.
                var shape = MethodHelper.CreateNewShape(_method, storage, _ruleShapeType, source.Diagram, 0, item);

                // Now do the connections
                foreach (var connection in connections)
                {
                    // Old connections are removed before new ones are made, giving source -> rule
                    // -> each target, so the shape ends up with one structure connection on that
                    // side.
                    ShapeUtility.DeleteCxn(connection);
                }

                ShapeUtility.Connect(source, shape, out _);

                foreach (var t in targets)
                {
                    ShapeUtility.Connect(shape, t, out _);
                }

                return true;
            }

            if (sources.One() == false &&
                targets.One())
            {
                // Mirror case: many sources converge on one target, which ends up with the single
                // connection from the new rule shape.
                var target = targets.Single();

                var item = storage.CreateTransientItem(
                    MethodHelper.GetItemType(_method, _ruleItemType)?.DefaultKind ?? ItemKind.OBJ);
                item.Type = _ruleItemType;
                storage.StoreWithDependencies(item);

                var shape = MethodHelper.CreateNewShape(_method, storage, _ruleShapeType, target.Diagram, 0, item);

                // Now do the connections
                foreach (var connection in connections)
                {
                    ShapeUtility.DeleteCxn(connection);
                }

                ShapeUtility.Connect(shape, target, out _);

                foreach (var s in sources)
                {
                    ShapeUtility.Connect(s, shape, out _);
                }

                return true;
            }

            return false;
        }

        private int GetInbound(IShape shape)
        {
            // Count() enumerates the lazy sequence immediately, so each call reflects the
            // connections present at that moment.
            return GetStructureBuildingConnections(shape, s => s.GetSourceShapes()).Count();
        }

        private int GetOutbound(IShape shape)
        {
            return GetStructureBuildingConnections(shape, s => s.GetTargetShapes()).Count();
        }

        private IEnumerable<IShape> GetStructureBuildingConnections(IShape shape, Func<IShape, IEnumerable<IShape>> getShapes)
        {
            foreach (var s1 in getShapes(shape))
            {
                if (s1.IsStructureConnection())
                {
                    yield return s1;
                }
            }
        }
    }
}
