/*
 * Moves shapes that surround a shape on an ordinary diagram onto the association diagram of the
 * shape's child diagram or item. Run rejects shapes on association diagrams, gets or creates the
 * association diagram, and hands over to MoveShapes, which finds the shape's counterpart there.
 * Each surrounding shape of a configured type whose connectors to the shape pass the include and
 * exclude filters is then handled in one of three ways. It is deleted if the target already holds
 * an equivalent, copied if it has other connections, and moved otherwise, with its connectors
 * rewired to the counterpart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class MoveShapesToFAD : CustomEntityOperationBase
    {
        readonly HashSet<string> _connectedShapeTypes;

        readonly HashSet<string> _excludedConnectionTypes;

        readonly HashSet<string> _includedConnectionTypes;

        public MoveShapesToFAD(OperationSetting settings)
        {
            if (settings != null)
            {
                // Each of the three sets defaults to empty when its setting is missing; with null
                // settings all of them stay null.
                _excludedConnectionTypes = settings.TryGetValue("ExcludedConnectionTypes", out var ast)
                ? ast.SplitValueToHashSet()
                : new HashSet<string>();

                _includedConnectionTypes = settings.TryGetValue("IncludedConnectionTypes", out ast)
                    ? ast.SplitValueToHashSet()
                    : new HashSet<string>();

                _connectedShapeTypes = settings.TryGetValue("ConnectedShapeTypes", out ast)
                    ? ast.SplitValueToHashSet()
                    : new HashSet<string>();
            }
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // A shape with no diagram is treated like one on an association diagram and is
            // skipped.
            if (!(entity is IShape shape) || (shape.Diagram?.IsAssociationDiagram() ?? true))
                return false;

            IDiagram childDiagram = null;

            try
            {
                childDiagram = shape.GetChildDiagram();
            }
            catch (Exception e)
            {
                // The exception is logged together with the shape's item details and each diagram
                // linked to the item, then rethrown so the caller still sees the failure.
                options?.EventLog?.LogException(e);

                options?.EventLog?.LogInformation(0,
                    "   * Shape's item '{Item}' of type '{ShapeType}', based on item of type '{ItemType}' and OriginKey '{OriginKey}' to get child diagram for.",
                    shape.Item?.TryGetDebuggingName(true),
                    shape.Type,
                    shape.Item?.Type,
                    shape.Item?.OriginKey);

                foreach (var diagram in shape.Item?.GetLinkedDiagrams() ?? Enumerable.Empty<IDiagram>())
                {
                    options?.EventLog?.LogInformation(0, "   - Linked diagram '{Diagram}' of type '{DiagramType}' with OriginKey '{OriginKey}'.",
                        diagram.TryGetDebuggingName(true), diagram.Type, diagram.OriginKey);
                }

                throw;
            }

            // Since && binds tighter than ||, the child diagram's association diagram is tried
            // first. The item's association diagram is tried only if there is no child diagram or
            // that attempt fails, and MoveShapes runs only when one of them succeeds.
            return (childDiagram != null && childDiagram.TryGetOrCreateAssociationDiagram(out var allocationDiagram)
                || shape.Item != null && shape.Item.TryGetOrCreateAssociationDiagram(out allocationDiagram))
                && MoveShapes(shape, allocationDiagram);
        }

        private bool MoveShapes(IShape shape, IDiagram allocationDiagram)
        {
            // The counterpart is the first shape on the association diagram that shows the same
            // item; without it, or without any surrounding shape of a connected type, nothing
            // moves.
            var ficticiousShape = allocationDiagram.GetShapesOf(shape.Item).FirstOrDefault();

            var coronaShapes = shape.GetCoronaShapes()
                .Where(x => x.Type.In(_connectedShapeTypes)).ToList();

            if (coronaShapes.Count == 0 || ficticiousShape == null)
                return false;

            foreach (var coronaShape in coronaShapes)
            {
                var corona = coronaShape;
                // targetCon holds connectors running from the shape to the surrounding shape, and
                // sourceCon holds connectors running from the surrounding shape to the shape;
                // their types feed the filters below.
                var targetCon = corona.GetSourceShapes().Where(x => shape.In(x.GetSourceShapes()));
                var sourceCon = corona.GetTargetShapes().Where(x => shape.In(x.GetTargetShapes()));

                var connections = targetCon.Concat(sourceCon).Select(c => c.Type);

                if (!connections.Any(t => _excludedConnectionTypes.Contains(t)))
                {
                    // An empty include set admits every type that is not excluded; otherwise at
                    // least one connector type must be in the include set.
                    if (!_includedConnectionTypes.IsEmpty() && !connections.Any(t => _includedConnectionTypes.Contains(t)))
                        continue;

                    int allConnectionCount = corona.GetTargetShapes().Concat(corona.GetSourceShapes()).Count();

                    // An equivalent exists when the association diagram has a shape of the same
                    // type and item with a connector of a matching type in the same direction.
                    if (allocationDiagram.GetShapes(corona.Type)
                        .Any(s => s.Item.Equals(corona.Item)
                            && (s.GetTargetShapes().Any(ts => ts.Type.In(sourceCon.Select(tc => tc.Type)))
                                || s.GetSourceShapes().Any(ss => ss.Type.In(targetCon.Select(sc => sc.Type))))))
                    {
                        // If all of the surrounding shape's connections lead to the shape, the
                        // surrounding shape is deleted; otherwise only the connectors to the shape
                        // are deleted and the surrounding shape stays.
                        if (allConnectionCount == targetCon.Count() + sourceCon.Count())
                        {
                            shape.Storage.Delete(corona.PrimaryKey);
                        }
                        else
                        {
                            shape.Storage.Delete(targetCon.Concat(sourceCon));
                        }
                    } 
                    else
                    {
                        // For example, a surrounding shape with three connections, one of them to
                        // the shape, gives 3 > 1. A copy then moves and the original stays with
                        // its other two connections; with only that one connection, the original
                        // itself moves.
                        bool copy = allConnectionCount > targetCon.Count() + sourceCon.Count();
                        if (copy)
                            corona = shape.Storage.CopyTo(shape.Storage, corona);

                        corona.Diagram = allocationDiagram;

                        foreach (var connectedShape in targetCon)
                        {
                            if (copy)
                            {
                                // The connector is switched from the original surrounding shape to
                                // its copy before it moves.
                                connectedShape.RemoveTargetShape(coronaShape);
                                connectedShape.AddTargetShape(corona);
                            }
                            // The connector moves to the association diagram, and its end at the
                            // shape is switched to the counterpart.
                            connectedShape.Diagram = allocationDiagram;
                            connectedShape.RemoveSourceShape(shape);
                            connectedShape.AddSourceShape(ficticiousShape);
                        }

                        foreach (var connectedShape in sourceCon)
                        {
                            if (copy)
                            {
                                connectedShape.RemoveSourceShape(coronaShape);
                                connectedShape.AddSourceShape(corona);
                            }

                            connectedShape.Diagram = allocationDiagram;
                            connectedShape.RemoveTargetShape(shape);
                            connectedShape.AddTargetShape(ficticiousShape);
                        }
                    }
                }
            }

            // True whenever a counterpart and a surrounding shape of a connected type exist, even
            // if the filters skipped every one of them.
            return true;
        }
    }
}
