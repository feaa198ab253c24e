/*
 * Turns a parsed BPMN 2.0 process or subprocess into shapes and connections on a diagram. Convert
 * either creates a new process diagram or reuses the one in the settings, then hands it to
 * ConvertProcess. ConvertProcess first converts the flow elements into a map from BPMN id to
 * shape. Lanes, sequence flows, data associations and text annotations then look up their
 * endpoints in that map, so it must be built first. Data references resolve to container entities
 * found in storage by their "application/bpmn.id" attribute, and annotation text is appended to
 * the description attribute in each data culture.
 */
using Evvitor.Base.Serialization.Bpml.Bpmn20;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Serialization.Bpml.Reader.Converter.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    /// <summary>
    /// Instance side of the converter: holds one process element plus settings for Convert, while
    /// the static helpers do the actual conversion and are shared with subprocess conversion.
    /// </summary>
    internal class ProcessConverter : IDiagramConverter
    {
        /// <summary>
        /// Only stores the arguments; nothing is read or created until Convert is called.
        /// </summary>
        public ProcessConverter(Bpmn20.Process element, DiagramConverterSettings settings, IEventLog eventLog)
        {
            _element = element;
            _settings = settings;
            EventLog = eventLog;
        }

        private readonly Bpmn20.Process _element;

        /// <summary>
        /// Read by Convert for ExistingDiagram, which decides whether a diagram is created, and for
        /// AlternativeDiagramName, which names a created diagram.
        /// </summary>
        private readonly DiagramConverterSettings _settings;

        /// <summary>
        /// Passed through to every item, shape and lane converter so they can report problems.
        /// </summary>
        protected IEventLog EventLog { get; set; }

        /// <summary>
        /// Returns without doing anything when the token, diagram or element is null. The later
        /// steps depend on the id-to-shape map from the first step and do nothing for ids absent
        /// from it.
        /// </summary>
        public static void ConvertProcess(ContextToken token, IDiagram diagram, Bpmn20.Process element, IEventLog eventLog)
        {
            if (token == null || diagram == null || element == null)
            {
                return;
            }

            // Keys are BPMN ids of flow nodes; a value is null when no shape converter exists for
            // the node or its conversion returned null, and later steps check for that.
            IDictionary<string, IShape> idFlowNodeShapeMapping = ConvertFlowElements(token, diagram, element, element.Items, eventLog);

            ConvertLanes(token, diagram, element.laneSet, idFlowNodeShapeMapping, eventLog);

            ConvertSequenceFlows(token, diagram, element.Items, idFlowNodeShapeMapping);

            // A missing ioSpecification counts as no inputs or outputs. Union drops ids that
            // appear as both, and these ids let data associations point straight at process-level
            // inputs and outputs.
            var inputIds = (element.ioSpecification?.dataInput ?? Array.Empty<DataInput>()).Select(i => i.id);
            var outputIds = (element.ioSpecification?.dataOutput ?? Array.Empty<DataOutput>()).Select(i => i.id);
            IEnumerable<string> globalObjects = inputIds.Union(outputIds);

            // For a process, Items holds the flow elements and Items1 the artifacts, which carry
            // the associations.
            ConvertDataAssociations(token, element.Items, element.Items1, idFlowNodeShapeMapping, globalObjects);

            ConvertArtifacts(token, element.Items1, idFlowNodeShapeMapping);
        }

        /// <summary>
        /// Runs the same pipeline as ConvertProcess but reads flow elements from Items1 and
        /// artifacts from Items2. It does not call ConvertArtifacts, so text annotations inside a
        /// subprocess are not merged into descriptions here.
        /// </summary>
        public static void ConvertSubProcess(ContextToken token, IDiagram diagram, Bpmn20.SubProcess element, IEventLog eventLog)
        {
            if (token == null || diagram == null || element == null)
            {
                return;
            }

            IDictionary<string, IShape> idFlowNodeShapeMapping = ConvertFlowElements(token, diagram, element, element.Items1, eventLog);

            ConvertLanes(token, diagram, element.laneSet, idFlowNodeShapeMapping, eventLog);

            ConvertSequenceFlows(token, diagram, element.Items1, idFlowNodeShapeMapping);

            var inputIds = (element.ioSpecification?.dataInput ?? Array.Empty<DataInput>()).Select(i => i.id);
            var outputIds = (element.ioSpecification?.dataOutput ?? Array.Empty<DataOutput>()).Select(i => i.id);
            IEnumerable<string> globalObjects = inputIds.Union(outputIds);

            ConvertDataAssociations(token, element.Items1, element.Items2, idFlowNodeShapeMapping, globalObjects);
        }

        /// <summary>
        /// Appends an annotation's text to the description of one shape, once per annotation and
        /// shape pair. Several transitive association sets can reach the same shape, so the mapping
        /// records which shapes already got the text. For example, an existing description "A" and
        /// annotation text "B" become "A\r\n\r\nB"; with no existing description the value is just
        /// the converted text.
        /// </summary>
        private static void AppendTextAnnotation(ContextToken token, IShape shape, Bpmn20.TextAnnotation textAnnotation, IDictionary<Bpmn20.TextAnnotation, HashSet<IShape>> textAnnotationShapesMapping)
        {
            if (textAnnotationShapesMapping.ContainsKey(textAnnotation) && textAnnotationShapesMapping[textAnnotation].Contains(shape))
            {
                return;
            }

            // The description is written separately for every data culture, so each language gets
            // the same appended text.
            foreach (CultureInfo context in token.Context.DataCultures)
            {
                // A shape that has a child diagram gets the text on that diagram rather than on
                // its item.
                IEntity element = (IEntity)shape.GetChildDiagram() ?? shape.Item;

                string existingDescription = element.GetAttributeValue<string>("AT_DESC", context);

                string value = null;
                if (existingDescription != null)
                {
                    value = existingDescription + "\r\n\r\n" + BpmnConverter.GetName(textAnnotation.text?.Value);
                }
                else
                {
                    value = BpmnConverter.GetName(textAnnotation.text?.Value);
                }

                element.SetAttributeValue("AT_DESC", context, value);
            }

            // The shape is recorded only after all cultures are written, so a repeated call for
            // the same pair returns at the guard above.
            if (textAnnotationShapesMapping.ContainsKey(textAnnotation))
            {
                textAnnotationShapesMapping[textAnnotation].Add(shape);
            }
            else
            {
                textAnnotationShapesMapping[textAnnotation] = new HashSet<IShape> { shape };
            }
        }

        /// <summary>
        /// Resolves a data association source id and connects the activity shape to it as input;
        /// the first match wins and an unresolved id is ignored. The id is first read as a
        /// reference id, which the dictionaries map to the referenced store or object, then as a
        /// direct store or object id, and last as a process-level input or output. For example,
        /// with dataStoreReferences {"r1": "s1"}, both "r1" and "s1" end up connecting store "s1".
        /// </summary>
        private static void ConnectAsInput(ContextToken token, IEnumerable<string> globalObjects, Dictionary<string, string> dataStoreReferences, Dictionary<string, string> dataObjectReferences, IShape referencedShape, string sourceRef)
        {
            if (dataStoreReferences.ContainsKey(sourceRef))
            {
                ConnectDataStore(token, referencedShape, dataStoreReferences[sourceRef]);
            }
            else if (dataObjectReferences.ContainsKey(sourceRef))
            {
                ConnectDataObject(token, referencedShape, dataObjectReferences[sourceRef], isInput: true);
            }
            else if (dataStoreReferences.ContainsValue(sourceRef))
            {
                ConnectDataStore(token, referencedShape, sourceRef);
            }
            else if (dataObjectReferences.ContainsValue(sourceRef))
            {
                ConnectDataObject(token, referencedShape, sourceRef, isInput: true);
            }
            else if (globalObjects?.Contains(sourceRef) == true)
            {
                ConnectDataObject(token, referencedShape, sourceRef, isInput: true);
            }
        }

        /// <summary>
        /// Mirror of ConnectAsInput for association targets, using the same lookup order. Data
        /// objects get output edges here, while data stores are connected the same way in both
        /// directions.
        /// </summary>
        private static void ConnectAsOutput(ContextToken token, IEnumerable<string> globalObjects, Dictionary<string, string> dataStoreReferences, Dictionary<string, string> dataObjectReferences, IShape referencedShape, string targetRef)
        {
            if (dataStoreReferences.ContainsKey(targetRef))
            {
                ConnectDataStore(token, referencedShape, dataStoreReferences[targetRef]);
            }
            else if (dataObjectReferences.ContainsKey(targetRef))
            {
                ConnectDataObject(token, referencedShape, dataObjectReferences[targetRef], isInput: false);
            }
            else if (dataStoreReferences.ContainsValue(targetRef))
            {
                ConnectDataStore(token, referencedShape, targetRef);
            }
            else if (dataObjectReferences.ContainsValue(targetRef))
            {
                ConnectDataObject(token, referencedShape, targetRef, isInput: false);
            }
            else if (globalObjects?.Contains(targetRef) == true)
            {
                ConnectDataObject(token, referencedShape, targetRef, isInput: false);
            }
        }

        /// <summary>
        /// Finds the first OTX_TECH_TRM_CONTAINER entity whose invariant-culture bpmn id equals the
        /// given id and connects the shape to its mapped item. If no entity or item is found,
        /// nothing happens. The edge and connection types depend on isInput.
        /// </summary>
        private static void ConnectDataObject(ContextToken token, IShape shape, string referencedDataObjectId, bool isInput)
        {
            IEntity inputOutputContainerEntity = token.Context.Storage.FindFirstEntity(new List<string> { "OTX_TECH_TRM_CONTAINER" }, e =>
            {
                IAttribute bpmnIdAttribute = e.GetAttribute("application/bpmn.id", CultureInfo.InvariantCulture);
                // String.Equals here is an ordinal, case-sensitive comparison of the stored
                // attribute value's text.
                return bpmnIdAttribute?.Value?.ToString()?.Equals(referencedDataObjectId) == true;
            });

            ProxyBase inputOutputContainerProxy = (inputOutputContainerEntity != null) ? ProxyBase.Get(token.Context, inputOutputContainerEntity) : null;
            IItem inputOutputContainerItem = inputOutputContainerProxy?.GetMappedItem();
            if (inputOutputContainerItem != null)
            {
                // The same data object can be reached through several associations, so an existing
                // edge of this direction to a shape of the same item stops a second connection.
                bool alreadyConnected = shape.GetConnectedShapes(shapeType: "ST_TECH_TERM", edgeType: isInput ? "ETX_IS_INP_FOR" : "ETX_HAS_OUT").Where(s => s.Item.Equals(inputOutputContainerItem)).IsNotEmpty();
                if (alreadyConnected)
                {
                    return;
                }

                // The connection type is chosen by name, CT_IS_INP_FOR for inputs and CT_HAS_OUT
                // for outputs.
                shape.Connect(inputOutputContainerItem, out _, out _, itemType => itemType.Name == (isInput ? "CT_IS_INP_FOR" : "CT_HAS_OUT"));
            }
        }

        /// <summary>
        /// Same lookup as ConnectDataObject but against OTX_APPL_SYS_CONTAINER entities. It
        /// connects with CT_SUPP_3 and skips the call when an ETX_SUPP_3 edge to an ST_APPL_SYS
        /// shape of the same item already exists.
        /// </summary>
        private static void ConnectDataStore(ContextToken token, IShape shape, string referencedDataObjectId)
        {
            IEntity systemContainerEntity = token.Context.Storage.FindFirstEntity(new List<string> { "OTX_APPL_SYS_CONTAINER" }, e =>
            {
                IAttribute bpmnIdAttribute = e.GetAttribute("application/bpmn.id", CultureInfo.InvariantCulture);
                return bpmnIdAttribute?.Value?.ToString()?.Equals(referencedDataObjectId) == true;
            });

            ProxyBase systemContainerProxy = (systemContainerEntity != null) ? ProxyBase.Get(token.Context, systemContainerEntity) : null;
            IItem systemContainerItem = systemContainerProxy?.GetMappedItem();
            if (systemContainerItem != null)
            {
                bool alreadyConnected = shape.GetConnectedShapes(shapeType: "ST_APPL_SYS", edgeType: "ETX_SUPP_3").Where(s => s.Item.Equals(systemContainerItem)).IsNotEmpty();
                if (alreadyConnected)
                {
                    return;
                }

                shape.Connect(systemContainerItem, out _, out _, itemType => itemType.Name == "CT_SUPP_3");
            }
        }

        /// <summary>
        /// Connects two shapes for one flow. When createCondition is set and the flow has a
        /// non-blank name, a condition shape is placed between them instead of a direct edge.
        /// Unnamed flows and boundary-event links fall through to the direct connection at the end.
        /// </summary>
        private static void ConnectSequenceFlow(ContextToken token, FlowElement element, IShape sourceShape, IShape targetShape, IDiagram diagram, bool createCondition = false)
        {
            Framework.FrameworkServices.Storage.ApplicationLayer.ApplicationLayerStorage storage = token.Context.Storage;

            IMethod method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);

            if (createCondition && !string.IsNullOrWhiteSpace(element.name))
            {
                IShape conditionShape = method.CreateNewShape(storage, "STX_FUNC_CONDITION", diagram);
                // If the method allows no connection between the two shape types, the CTX_INVALID
                // item type is used rather than leaving the connection untyped.
                IItemType connectionSourceTypeConditional = method.GetPossibleConnection(diagram, sourceShape, conditionShape) ?? method.GetItemType("CTX_INVALID");
                IItemType connectionTargetTypeConditional = method.GetPossibleConnection(diagram, conditionShape, targetShape) ?? method.GetItemType("CTX_INVALID");
                IShape connectionSourceShapeConditional = method.CreateNewConnectionShape(storage, connectionSourceTypeConditional, diagram);
                IShape connectionTargetShapeConditional = method.CreateNewConnectionShape(storage, connectionTargetTypeConditional, diagram);
                connectionSourceShapeConditional.ConnectShapes(sourceShape, conditionShape);
                connectionTargetShapeConditional.ConnectShapes(conditionShape, targetShape);

                // Only the first ST_EMPL_TYPE shape linked by ETX_EXEC_2 to the source is copied
                // onto the condition, so the condition carries the same performer.
                IShape executingSystemShapeOnNeighbour = sourceShape.GetConnectedShapes("ST_EMPL_TYPE", "ETX_EXEC_2").FirstOrDefault();
                if (executingSystemShapeOnNeighbour != null)
                {
                    IShape executingSystemShapeOnNeighbourCopy = storage.CopyTo(storage, executingSystemShapeOnNeighbour, executingSystemShapeOnNeighbour.Item);
                    conditionShape.Connect(executingSystemShapeOnNeighbourCopy, out _);
                }

                // The condition gets the flow's name as its initial naming attribute; returning
                // here avoids also drawing a direct source-to-target edge.
                StorageUtility.SetInitialNamingAttributeValue(conditionShape.Item, BpmnConverter.GetName(element));
                return;
            }

            // The connection type must have a mapping for this diagram type that offers at least
            // one shape available in modelling.
            sourceShape.Connect(targetShape, out _, itemType => itemType.DiagramMappings.TryGetValue(sourceShape.Diagram.Type, out DiagramMapping mapping) && mapping.OrderedShapes.Any(shapeRef => shapeRef.IsAvailableInModelling));
        }

        /// <summary>
        /// For every association touching a text annotation, gathers all associations linked to it
        /// through shared endpoints. It then appends the annotation to every mapped flow node at
        /// either end of them. Duplicate annotation ids make ToDictionary throw.
        /// </summary>
        private static void ConvertArtifacts(ContextToken token, Artifact[] artifacts, IDictionary<string, IShape> idFlowNodeShapeMapping)
        {
            if (artifacts == null)
            {
                return;
            }

            Dictionary<string, Bpmn20.TextAnnotation> textAnnotations = artifacts.Where(a => a is Bpmn20.TextAnnotation).OfType<Bpmn20.TextAnnotation>().ToDictionary(t => t.id, t => t);
            IEnumerable<Association> associations = artifacts.Where(a => a is Association).OfType<Association>();

            Dictionary<Bpmn20.TextAnnotation, HashSet<IShape>> textAnnotationShapesMapping = new Dictionary<Bpmn20.TextAnnotation, HashSet<IShape>>();
            foreach (Association association in associations)
            {
                // The annotation is looked for at the association's target first; the source is
                // used only when the target is not an annotation.
                if (textAnnotations.ContainsKey(association.targetRef?.Name))
                {
                    Bpmn20.TextAnnotation textAnnotation = textAnnotations[association.targetRef?.Name];
                    // Following linked associations lets annotation text reach nodes one
                    // association further away. For example, annotation T linked to X, with
                    // another association from X to task K, also annotates K.
                    IEnumerable<Association> associationsAll = GetTransitiveAssociations(association, associations);

                    foreach (Association current in associationsAll)
                    {
                        if (idFlowNodeShapeMapping.ContainsKey(current.sourceRef?.Name))
                        {
                            IShape referencedShape = idFlowNodeShapeMapping[current.sourceRef?.Name];
                            AppendTextAnnotation(token, referencedShape, textAnnotation, textAnnotationShapesMapping);
                        }

                        if (idFlowNodeShapeMapping.ContainsKey(current.targetRef?.Name))
                        {
                            IShape referencedShape = idFlowNodeShapeMapping[current.targetRef?.Name];
                            AppendTextAnnotation(token, referencedShape, textAnnotation, textAnnotationShapesMapping);
                        }
                    }
                }
                else if (textAnnotations.ContainsKey(association.sourceRef?.Name))
                {
                    Bpmn20.TextAnnotation textAnnotation = textAnnotations[association.sourceRef?.Name];
                    IEnumerable<Association> associationsAll = GetTransitiveAssociations(association, associations);

                    foreach (Association current in associationsAll)
                    {
                        if (idFlowNodeShapeMapping.ContainsKey(current.targetRef?.Name))
                        {
                            IShape referencedShape = idFlowNodeShapeMapping[current.targetRef?.Name];
                            AppendTextAnnotation(token, referencedShape, textAnnotation, textAnnotationShapesMapping);
                        }

                        if (idFlowNodeShapeMapping.ContainsKey(current.sourceRef?.Name))
                        {
                            IShape referencedShape = idFlowNodeShapeMapping[current.sourceRef?.Name];
                            AppendTextAnnotation(token, referencedShape, textAnnotation, textAnnotationShapesMapping);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Connects activity shapes to data stores and data objects in two passes: first each
        /// activity's own data input and output associations, then artifact associations linked to
        /// mapped nodes. Reference ids map to the store name or data object id they point at, for
        /// the lookups in ConnectAsInput and ConnectAsOutput.
        /// </summary>
        private static void ConvertDataAssociations(ContextToken token, FlowElement[] flowElements, Artifact[] artifacts, IDictionary<string, IShape> idFlowNodeShapeMapping, IEnumerable<string> globalObjects = null)
        {
            if (flowElements == null)
            {
                return;
            }

            Dictionary<string, string> dataStoreReferences = flowElements.Where(e => e is DataStoreReference).OfType<DataStoreReference>().ToDictionary(e => e.id, e => e.dataStoreRef?.Name);
            Dictionary<string, string> dataObjectReferences = flowElements.Where(e => e is DataObjectReference).OfType<DataObjectReference>().ToDictionary(e => e.id, e => e.dataObjectRef);

            IEnumerable<Activity> activities = flowElements.Where(e => e is Activity).OfType<Activity>();
            foreach (Activity activity in activities)
            {
                // Activities with no shape, or whose shape conversion returned null, have nothing
                // to connect.
                if (!idFlowNodeShapeMapping.ContainsKey(activity.id) || idFlowNodeShapeMapping[activity.id] == null)
                {
                    continue;
                }

                IShape referencedShape = idFlowNodeShapeMapping[activity.id];

                // An input association can list several source refs, so they are flattened.
                // Distinct connects each ref once per activity, and outputs carry a single target
                // ref each.
                IEnumerable<string> dataInputs = (activity.dataInputAssociation ?? Enumerable.Empty<DataInputAssociation>()).SelectMany(s => s.sourceRef).ExcludeNullValues().Distinct();
                foreach (string sourceRef in dataInputs)
                {
                    ConnectAsInput(token, globalObjects, dataStoreReferences, dataObjectReferences, referencedShape, sourceRef);
                }

                IEnumerable<string> dataOutputs = (activity.dataOutputAssociation ?? Enumerable.Empty<DataOutputAssociation>()).Select(s => s.targetRef).ExcludeNullValues().Distinct();
                foreach (string targetRef in dataOutputs)
                {
                    ConnectAsOutput(token, globalObjects, dataStoreReferences, dataObjectReferences, referencedShape, targetRef);
                }
            }

            // Artifact associations are only processed when artifacts exist; the activity pass
            // above already ran.
            if (artifacts == null)
            {
                return;
            }

            // For an association whose source or target is a mapped node, every linked association
            // has its target tried as output and its source as input. Ends naming flow nodes
            // rather than data fall through all lookups and are ignored.
            IEnumerable<Association> associations = artifacts.Where(a => a is Association).OfType<Association>();
            foreach (Association association in associations)
            {
                if (idFlowNodeShapeMapping.ContainsKey(association.sourceRef?.Name))
                {
                    IShape sourceShape = idFlowNodeShapeMapping[association.sourceRef?.Name];
                    IEnumerable<Association> associationsAll = GetTransitiveAssociations(association, associations);

                    foreach (Association a in associationsAll)
                    {
                        string targetRef = a.targetRef?.Name;
                        ConnectAsOutput(token, globalObjects, dataStoreReferences, dataObjectReferences, sourceShape, targetRef);

                        string sourceRef = a.sourceRef?.Name;
                        ConnectAsInput(token, globalObjects, dataStoreReferences, dataObjectReferences, sourceShape, sourceRef);
                    }
                }
                else if (idFlowNodeShapeMapping.ContainsKey(association.targetRef?.Name))
                {
                    IShape referencedShape = idFlowNodeShapeMapping[association.targetRef?.Name];
                    IEnumerable<Association> associationsAll = GetTransitiveAssociations(association, associations);

                    foreach (Association current in associationsAll)
                    {
                        string targetRef = current.targetRef?.Name;
                        ConnectAsOutput(token, globalObjects, dataStoreReferences, dataObjectReferences, referencedShape, targetRef);

                        string sourceRef = current.sourceRef?.Name;
                        ConnectAsInput(token, globalObjects, dataStoreReferences, dataObjectReferences, referencedShape, sourceRef);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the item converter for every flow element before creating any shape. It then
        /// creates a shape for each FlowNode, with the owning element as context. ToDictionary runs
        /// immediately, so shapes exist when this returns. Null flow elements give an empty map so
        /// later lookups still work, and duplicate node ids make ToDictionary throw.
        /// </summary>
        private static IDictionary<string, IShape> ConvertFlowElements(ContextToken token, IDiagram diagram, BaseElement element, FlowElement[] flowElements, IEventLog eventLog)
        {
            if (flowElements == null)
            {
                return new Dictionary<string, IShape>();
            }

            foreach (FlowElement flowElement in flowElements)
            {
                ConverterFactory.CreateItemConverter(flowElement, eventLog)?.Convert(token);
            }

            return flowElements.Where(e => e is FlowNode).OfType<FlowNode>().ToDictionary(n => n.id, n => ConverterFactory.CreateShapeConverter(n, element, eventLog)?.Convert(token, diagram));
        }

        /// <summary>
        /// Each lane set converter receives the id-to-shape map so it can relate lanes to the node
        /// shapes already created.
        /// </summary>
        private static void ConvertLanes(ContextToken token, IDiagram diagram, LaneSet[] laneSets, IDictionary<string, IShape> idFlowNodeShapeMapping, IEventLog eventLog)
        {
            if (laneSets == null)
            {
                return;
            }

            foreach (LaneSet laneSet in laneSets)
            {
                LaneSetConverter converter = new LaneSetConverter(laneSet, eventLog);
                converter.Convert(token, diagram, idFlowNodeShapeMapping);
            }
        }

        /// <summary>
        /// Draws sequence flows first, with conditions for named ones. It then links each boundary
        /// event to the activity it is attached to, skipping pairs where either shape is missing or
        /// null. Structure z-indices are updated once, after all connections exist.
        /// </summary>
        private static void ConvertSequenceFlows(ContextToken token, IDiagram diagram, FlowElement[] flowElements, IDictionary<string, IShape> idFlowNodeShapeMapping)
        {
            if (flowElements == null)
            {
                return;
            }

            IEnumerable<SequenceFlow> sequenceFlows = flowElements.Where(e => e is SequenceFlow).OfType<SequenceFlow>();

            foreach (SequenceFlow sequenceFlow in sequenceFlows)
            {
                string sourceRef = sequenceFlow.sourceRef;
                string targetRef = sequenceFlow.targetRef;

                // Checked before indexing because ids of elements that are not flow nodes are
                // absent from the map.
                if (!idFlowNodeShapeMapping.ContainsKey(sourceRef) || !idFlowNodeShapeMapping.ContainsKey(targetRef))
                {
                    continue;
                }

                IShape flowElementSource = idFlowNodeShapeMapping[sourceRef];

                if (flowElementSource == null)
                {
                    continue;
                }

                IShape flowElementTarget = idFlowNodeShapeMapping[targetRef];

                if (flowElementTarget == null)
                {
                    continue;
                }

                // Passing true lets a named sequence flow become a condition shape between the two
                // nodes.
                ConnectSequenceFlow(token, sequenceFlow, flowElementSource, flowElementTarget, diagram, true);
            }

            IEnumerable<BoundaryEvent> boundaryEvents = flowElements.Where(e => e is BoundaryEvent).OfType<BoundaryEvent>();

            foreach (BoundaryEvent boundaryEvent in boundaryEvents)
            {
                XmlQualifiedName attachedToRef = boundaryEvent.attachedToRef;
                // A boundary event without attachedToRef, or whose host or own shape is unmapped,
                // is skipped.
                if (attachedToRef == null || !idFlowNodeShapeMapping.ContainsKey(attachedToRef.Name) || !idFlowNodeShapeMapping.ContainsKey(boundaryEvent.id))
                {
                    continue;
                }
                IShape flowElementSource = idFlowNodeShapeMapping[attachedToRef.Name];

                if (flowElementSource == null)
                {
                    continue;
                }

                IShape flowElementTarget = idFlowNodeShapeMapping[boundaryEvent.id];

                if (flowElementTarget == null)
                {
                    continue;
                }

                // No condition flag, so the attached activity and the event are always joined
                // directly.
                ConnectSequenceFlow(token, boundaryEvent, flowElementSource, flowElementTarget, diagram);
            }

            diagram.UpdateStructureZIndices();
        }

        /// <summary>
        /// Depth-first collection of every association linked to the start through any shared
        /// endpoint name, in any source/target combination. The visited set doubles as the result
        /// and includes the start itself. For example, A(x to y), B(y to z) and C(w to v) give {A,
        /// B} from A. The result order is not defined.
        /// </summary>
        private static IEnumerable<Association> GetTransitiveAssociations(Association currentAssociation, IEnumerable<Association> associations, HashSet<Association> addedAssociations = null)
        {
            if (addedAssociations == null)
            {
                addedAssociations = new HashSet<Association>();
            }

            // The visited check stops cycles, including an association matching itself in the loop
            // below.
            if (addedAssociations.Contains(currentAssociation))
            {
                return addedAssociations;
            }

            addedAssociations.Add(currentAssociation);

            foreach (Association association in associations)
            {
                if (currentAssociation.sourceRef?.Name.Equals(association.targetRef?.Name) == true)
                {
                    GetTransitiveAssociations(association, associations, addedAssociations);
                }
                if (currentAssociation.sourceRef?.Name.Equals(association.sourceRef?.Name) == true)
                {
                    GetTransitiveAssociations(association, associations, addedAssociations);
                }
                if (currentAssociation.targetRef?.Name.Equals(association.sourceRef?.Name) == true)
                {
                    GetTransitiveAssociations(association, associations, addedAssociations);
                }
                if (currentAssociation.targetRef?.Name.Equals(association.targetRef?.Name) == true)
                {
                    GetTransitiveAssociations(association, associations, addedAssociations);
                }
            }
            // Returns the shared set, so callers see associations added by nested calls too.
            return addedAssociations;
        }

        /// <summary>
        /// Returns null for a null token or when a new diagram cannot be set up; otherwise it fills
        /// the diagram and returns it. A created diagram lives in the "Processes" facet. An
        /// existing diagram from the settings is reused as is.
        /// </summary>
        public IDiagram Convert(ContextToken token)
        {
            if (token == null)
            {
                return null;
            }

            IDiagram diagram;

            if (_settings.ExistingDiagram == null)
            {
                Facet facet = token.Context.Facets["Processes"];
                FacetView facetView = facet.Type.FacetViews["UnassignedTree"];
                // The new token keeps the context, role, user and cancellation token but targets
                // the Processes facet and its UnassignedTree view for the insert.
                ContextToken newToken = new ContextToken(token.Context, token.Role, token.User, facet, facetView, token.CancellationToken);

                string name = BpmnConverter.GetName(_element);
                // For example, alternative name "Imported" and process name "Order" give
                // "Imported: Order", and a blank process name gives just "Imported".
                string alternativeDiagramName = string.IsNullOrWhiteSpace(name) ? _settings.AlternativeDiagramName : _settings.AlternativeDiagramName + ": " + name;
                ProxyBase proxy = facetView.DataSource.Insert(newToken, null, "SubProcessDiagram", alternativeDiagramName);
                // Release containers are made for the new entity before checking that its element
                // container resolves to a proxy; if not, null is returned.
                token.Context.Behaviours.ReleaseBehaviour.EnsureContainers(proxy.PrimaryEntity);

                if (ProxyBase.Get(token.Context, token.Context.Behaviours.ReleaseBehaviour.GetElementContainer(proxy.PrimaryEntity)) == null)
                {
                    return null;
                }

                diagram = proxy?.GetMappedDiagram();
                if (diagram == null)
                {
                    return null;
                }
            }
            else
            {
                diagram = _settings.ExistingDiagram;
            }

            // The element is always converted as a process, through ConvertProcess, onto the
            // created or reused diagram.
            ConvertProcess(token, diagram, _element, EventLog);

            return diagram;
        }
    }
}
