/*
 * Turns a JSON payload of diagram content into proxies that have shapes on a target diagram, then
 * links those shapes in the order the payload describes. FromJson reads each entry of the root
 * "values" array through DeserializeContentModel. That method either reuses a stored shape found
 * by its origin key or deserializes a new element and gives it a shape with CreateShape. Only
 * after every entry is built does ConnectPredecessors call Connect for each predecessor pair. All
 * of this runs inside one storage transaction, and any deserialization errors go into a single
 * list returned to the caller.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
    public class ContentModel
    {
        /// <summary>
        /// Property names read from each entry of the "values" array: the element body and its
        /// shape metadata.
        /// </summary>
        private const string ELEMENT_PROPERTY = "element";
        private const string SHAPEINFO_PROPERTY = "shapeInfo";

        /// <summary>
        /// Order 1 against ShapeInfo's 0 makes the serializer write "shapeInfo" before "element".
        /// </summary>
        [JsonProperty(Order = 1)]
        public ProxyBase? Element { get; set; }
        
        [JsonProperty(Order = 0)]
        public ContentShapeInfo? ShapeInfo { get; set; }

        /// <summary>
        /// Parses the whole JSON before opening the transaction, so malformed JSON throws before
        /// anything is written. The root must hold a "values" array. The out result is assigned
        /// only after the transaction commits. The result type is Warning whenever any error was
        /// collected and Success otherwise.
        /// </summary>
        public static OperationDataResult<IEnumerable<OperationError>> FromJson(ContextToken token, string json, ProxyBase parent, out IEnumerable<ContentModel> result)
        {
            if (token == null)
                throw new ArgumentNullException(nameof(token));

            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentNullException(nameof(json));

            var errors = new List<OperationError>();

            var contentModels = new List<ContentModel>();
            var jsonObject = JObject.Parse(json);
            var values = (JArray)jsonObject["values"];

            // Creating the models and connecting them share one scope, so the connections are
            // committed together with the shapes they join.
            using (var ts = new TransactionScope(token.Context.Storage))
            {
                foreach (var item in values)
                {
                    contentModels.Add(DeserializeContentModel(token, item, parent, errors));
                }

                // Runs after the loop because a predecessor index may point at an entry that
                // appears later in "values".
                ConnectPredecessors(token, contentModels, parent);

                ts.Commit();
            }

            result = contentModels;
            return new OperationDataResult<IEnumerable<OperationError>>(errors, errors.IsEmpty() ? OperationResultType.Success : OperationResultType.Warning, $"Errors occurred on deserializing input data from JSON.");
        }

        /// <summary>
        /// Matches models by ShapeInfo.Index against each model's Predecessors list. For example,
        /// with indexes 0 and 1 and model 1 listing [0], this calls model0.Connect(token, diagram,
        /// model1.Element). If several models share one index, each of them is connected. A model
        /// with no predecessors produces no calls.
        /// </summary>
        private static void ConnectPredecessors(ContextToken token, List<ContentModel> contentModels, ProxyBase diagram)
        {
            foreach (var contentModel in contentModels)
            {
                // Find all content models listed as predecessors of the current element
                var predecessors = contentModels.Where(m => contentModel.ShapeInfo.Predecessors.Contains(m.ShapeInfo.Index));
                if (predecessors.IsNotEmpty())
                {
                    // Connect the predecessor element shape with the current element shape
                    foreach (var model in predecessors)
                    {
                        model.Connect(token, diagram, contentModel.Element);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the shape type from the proxy's mapped item. When there is no mapped item and the
        /// entity's release-cycle element type has a container type, it uses that container as the
        /// item and takes the shape type from it. The resulting item, possibly null, becomes the
        /// new shape's item on the parent's mapped diagram.
        /// </summary>
        private static IShape CreateShape(ContextToken token, ProxyBase parent, ProxyBase proxy)
        {
            var method = token.Context.Method;
            var storage = token.Context.Storage;
            var diagram = parent.GetMappedDiagram();

            var entityType = proxy.PrimaryEntityType;

            string shapeType = null;

            var item = proxy.GetMappedItem();
            if (item != null)
            {
                shapeType = MethodHelper.FindShapeType(method, item, diagram).Name;
            }
            else if (token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(entityType.Name, out ReleaseCycleElementType releaseCycleElementType))
            {
                if (releaseCycleElementType.HasElementContainerType)
                {
                    item = token.Context.Behaviours.ReleaseBehaviour
                        .GetElementContainer(proxy.PrimaryEntity);
                    shapeType =
                        MethodHelper.FindShapeType(method, item, diagram).Name;
                }
            }

            return MethodHelper.CreateNewShape(method, storage, shapeType, diagram, 0, item);
        }

        /// <summary>
        /// Appends errors from element deserialization to the shared list instead of throwing.
        /// </summary>
        private static ContentModel DeserializeContentModel(ContextToken token, JToken item, ProxyBase diagram, List<OperationError> errors)
        {
            var shapeInfo = JsonConvert.DeserializeObject<ContentShapeInfo>(item[SHAPEINFO_PROPERTY].ToString());

            ProxyBase proxy = null;

            // If a shape with this id already exists in the storage, use its element
            if (!String.IsNullOrWhiteSpace(shapeInfo.Id) && StorageUtility.TryLoadByOriginKey(token.Context.Storage, shapeInfo.Id, out IShape shape))
            {
                proxy = ProxyBase.Get(token.Context, shape.Item, shape);
            }
            else
            {
                proxy = ProxyBaseJsonDeserializer.FromJson(token, token, item[ELEMENT_PROPERTY], errors, diagram, false);

                // Creates a new shape when the proxy has none, when the element JSON carries an
                // "id", or when its existing shape belongs to a diagram whose origin key differs
                // from the target diagram's.
                if (proxy.HierarchicalShape == null || item[ELEMENT_PROPERTY]["id"] != null || proxy.HierarchicalShape.Diagram.OriginKey != diagram.OriginKey)
                {
                    proxy.HierarchicalShape = CreateShape(token, diagram, proxy);
                }
            }

            var content = new ContentModel
            {
                ShapeInfo = shapeInfo,
                Element = proxy
            };

            return content;
        }

        /// <summary>
        /// Links this model's shape to the proxy's shape. When shape references exist for the item
        /// and diagram types and this shape already has as many targets as the first reference's
        /// MaxOutbound, the new shape is inserted instead of added. The first existing target and
        /// its item are deleted, then this shape is connected to the new one and the new one to
        /// that target's first target. For example, with a limit of 1 and a chain A to L to B, L is
        /// removed and the result is A to T to B.
        /// </summary>
        private void Connect(ContextToken token, ProxyBase diagram, ProxyBase proxy)
        {
            var diagramShape = this.Element.HierarchicalShape;
            var targetShape = proxy.HierarchicalShape;

            var hierarchyDiagram = diagram.GetMappedDiagram();

            using (var ts = new TransactionScope(proxy.Storage))
            {
                if (MethodHelper.TryGetShapeReferences(token.Context.Method, diagramShape.Item?.Type, hierarchyDiagram?.Type, out var shapeReferences))
                {
                    // Only the first shape reference's MaxOutbound is compared with the current
                    // target count.
                    if (diagramShape.GetTargetShapes().Count() == shapeReferences.First().MaxOutbound)
                    {
                        var connectedDiagramShapes = diagramShape.GetConnectedTargetShapes();

                        // If all connected targets share a single origin key, the method returns
                        // before deleting or committing anything.
                        if (connectedDiagramShapes.Count() > 1)
                        {
                            var distinctTargetDiagramShapes = connectedDiagramShapes.DistinctBy(s => s.OriginKey);
                            if (distinctTargetDiagramShapes.Count() == 1)
                            {
                                return;
                            }
                        }

                        var changeTarget = diagramShape.GetTargetShapes().FirstOrDefault();

                        // Read before the deletion below, because the deleted target is the only
                        // route to the shape that should follow the new one.
                        var newFace = changeTarget?.GetTargetShapes().FirstOrDefault();

                        if (changeTarget != null)
                        {
                            token.Context.Storage.Delete(changeTarget.Item.PrimaryKey);
                            token.Context.Storage.Delete(changeTarget.PrimaryKey);
                        }

                        // The second connection is attempted only when the deleted target led
                        // somewhere. A failure in either connection returns before Commit.
                        if (!ShapeUtility.Connect(diagramShape, targetShape, out var newSucceedingShape, s => EntityAvailableInDiagram(s, diagram), Direction.Both) ||
                            newFace != null && !ShapeUtility.Connect(targetShape, newFace, out var newPredecessorShape, s => EntityAvailableInDiagram(s, diagram), Direction.Both))
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (!ShapeUtility.Connect(diagramShape, targetShape, out var connectingShape, s => EntityAvailableInDiagram(s, diagram), Direction.Both))
                        {
                            return;
                        }
                    }
                }
                else
                {
                    if (!ShapeUtility.Connect(diagramShape, targetShape, out var connectingShape, s => EntityAvailableInDiagram(s, diagram), Direction.Both))
                    {
                        return;
                    }
                }


                // Runs only after a successful connection: copies lane-related corona shapes to
                // the new target and recomputes z-indices on the diagram.
                ShapeHelper.CopyLaneRelevantCoronaShapes(diagramShape, token.Context, token.Role, token.User, targetShape);
                StorageUtility.UpdateStructureZIndices(hierarchyDiagram);

                ts.Commit();
            }
        }

        /// <summary>
        /// Filter handed to ShapeUtility.Connect. It is true only if the item type has a mapping
        /// for the diagram's primary entity type name and at least one of that mapping's ordered
        /// shapes is available in modelling.
        /// </summary>
        private static bool EntityAvailableInDiagram(IItemType itemType, ProxyBase diagram)
        {
            return itemType.DiagramMappings.TryGetValue(diagram.PrimaryEntityType.Name, out DiagramMapping mapping ) && mapping.OrderedShapes.Any(s => s.IsAvailableInModelling);
        }
    }
}
