/*
 * Builds the serializable process element of an export from one diagram and fills the container's
 * diagram plane as it goes. Init splits the diagram's shapes into connection shapes and the rest,
 * lets the container's object factory turn them into flow nodes and sequence flows, and keeps a
 * map from shape key to flow node that the data-link and lane steps read afterwards. Connection
 * shapes are walked twice: once for sequence flows, once for data links between tasks and data
 * shapes. Init reads Container, so it needs an instance built through the two-argument
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// The process of one exported diagram. Init builds its flow nodes, sequence flows, data
    /// objects and lanes from the diagram's shapes through the container's element factory, and
    /// fills the container's collaboration and diagram plane on the way.
    /// </summary>
    public class BpmlProcess : BpmlBaseElement
    {
        /// <summary>
        /// Joined with "_" and the diagram's origin key, so a key "A1" gives the process id
        /// "Process_A1".
        /// </summary>
        public const string IdPrefixDef = "Process";

        /// <summary>
        /// Init adds to these lists directly; the array properties below only copy them in and out
        /// for XmlSerializer.
        /// </summary>
        private readonly List<BpmlFlowNode> _flowNodes = new List<BpmlFlowNode>();
        private readonly List<BpmlSequenceFlow> _sequenceFlows = new List<BpmlSequenceFlow>();
        private readonly List<BpmlDataObject> _dataObjects = new List<BpmlDataObject>();
        private readonly List<BpmlDataObjectReference> _dataObjectReferences = new List<BpmlDataObjectReference>();

        /// <summary>
        /// XmlSerializer creates instances through this constructor; Container and PluginOptions
        /// then stay null, so calling Init on such an instance throws.
        /// </summary>
        public BpmlProcess()
        {
        }

        public BpmlProcess(BpmlDefinitions container, PluginOptions pluginOptions)
        {
            Container = container;
            PluginOptions = pluginOptions;
        }

        [XmlIgnore]
        public BpmlDefinitions Container { get; private set; }

        /// <summary>
        /// The diagram given to Init; its origin key makes the ids of the process, the diagram
        /// and the plane.
        /// </summary>
        [XmlIgnore]
        public IDiagram Diagram { get; private set; }

        protected PluginOptions PluginOptions { get; set; }

        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("laneSet", Order = 2)]
        public BpmlLaneSet LaneSet { get; set; }

        /// <summary>
        /// Each concrete flow node type is mapped to its own element name; Order 3 places these
        /// after laneSet (2) and before sequenceFlow (4), dataObject (5) and dataObjectReference
        /// (6).
        /// </summary>
        [XmlElement("task", typeof(BpmlTask), Order = 3)]
        [XmlElement("userTask", typeof(BpmlUserTask), Order = 3)]
        [XmlElement("manualTask", typeof(BpmlManualTask), Order = 3)]
        [XmlElement("serviceTask", typeof(BpmlServiceTask), Order = 3)]
        [XmlElement("sendTask", typeof(BpmlSendTask), Order = 3)]
        [XmlElement("receiveTask", typeof(BpmlReceiveTask), Order = 3)]
        [XmlElement("scriptTask", typeof(BpmlScriptTask), Order = 3)]
        [XmlElement("businessRuleTask", typeof(BpmlBusinessRuleTask), Order = 3)]
        [XmlElement("subProcess", typeof(BpmlSubProcess), Order = 3)]
        [XmlElement("startEvent", typeof(BpmlStartEvent), Order = 3)]
        [XmlElement("intermediateCatchEvent", typeof(BpmlIntermediateEvent), Order = 3)]
        [XmlElement("endEvent", typeof(BpmlEndEvent), Order = 3)]
        [XmlElement("exclusiveGateway", typeof(BpmlExclusiveGateway), Order = 3)]
        [XmlElement("inclusiveGateway", typeof(BpmlInclusiveGateway), Order = 3)]
        [XmlElement("parallelGateway", typeof(BpmlParallelGateway), Order = 3)]
        public BpmlFlowNode[] FlowNodes
        {
            // Each read returns a new array, so changing the returned array does not change the
            // process.
            get { return _flowNodes.ToArray(); }
            set
            {
                // The setter replaces the whole content; a null value makes AddRange throw
                // ArgumentNullException.
                _flowNodes.Clear();
                _flowNodes.AddRange(value);
            }
        }

        [XmlElement("sequenceFlow", Order = 4)]
        public BpmlSequenceFlow[] SequenceFlows
        {
            get { return _sequenceFlows.ToArray(); }
            set
            {
                _sequenceFlows.Clear();
                _sequenceFlows.AddRange(value);
            }
        }

        [XmlElement("dataObject", Order = 5)]
        public BpmlDataObject[] DataObjects
        {
            get { return _dataObjects.ToArray(); }
            set
            {
                _dataObjects.Clear();
                _dataObjects.AddRange(value);
            }
        }

        [XmlElement("dataObjectReference", Order = 6)]
        public BpmlDataObjectReference[] DataObjectReferences
        {
            get { return _dataObjectReferences.ToArray(); }
            set
            {
                _dataObjectReferences.Clear();
                _dataObjectReferences.AddRange(value);
            }
        }

        /// <summary>
        /// Node shapes go first: the factory finds the ends of a sequence flow among the plane's
        /// shapes, and a condition shape joins the edges around it before they are read. Edges
        /// follow, then the data links of tasks, then the pool and its lanes.
        /// </summary>
        public void Init(ContextToken token, IDiagram diagram, CultureInfo culture, bool exportEvvitorAttributes, Layouter layouter)
        {
            Diagram = diagram;
            // Together with Name this sets the process's identity before the plane is built.
            Id = IdPrefixDef + "_" + diagram.OriginKey;
            Name = Container.GetDisplayName(diagram);
            // A new BpmnDiagram replaces any earlier one on the container, so each Init starts on
            // an empty plane.
            Container.ExportDiagram = new BpmnDiagram(this, diagram);
            BpmnPlane plane = Container.ExportDiagram.Plane;

            // Shapes without an item are dropped here, so every later s.Item access in this method
            // and in AddDataAssociation reads a non-null item.
            List<IShape> shapes = diagram.GetShapes().Where(s => s.Item != null).ToList();
            List<IShape> edgeShapes = shapes.Where(s => s.Item.Kind == ItemKind.CXN).ToList();
            // Holds only shapes the factory accepted as flow nodes; the data-link and lane steps
            // use it to tell exported nodes from other shapes.
            var nodes = new Dictionary<IPrimaryKey, BpmlFlowNode>();

            foreach (IShape shape in shapes.Where(s => s.Item.Kind != ItemKind.CXN))
            {
                BpmlFlowNode node = Container.ObjectFactory.TestAndCreateProcessStep(Container, shape, culture, exportEvvitorAttributes);
                // A null means the shape is not a process step: it gets no plane shape and no map
                // entry, so data links and lanes ignore it too.
                if (node == null)
                {
                    continue;
                }
                _flowNodes.Add(node);
                // The indexer overwrites, so two shapes with equal primary keys would leave only
                // the later node in the map, while both stay in the flow node list.
                nodes[shape.PrimaryKey] = node;
                plane.AddShape(new BpmnShape(Container, node, shape));
            }

            foreach (IShape edgeShape in edgeShapes)
            {
                BpmlSequenceFlow flow = Container.ObjectFactory.TestAndCreateSequenceFlow(Container, edgeShape, culture);
                if (flow == null)
                {
                    continue;
                }
                _sequenceFlows.Add(flow);
                plane.AddEdge(new BpmnEdge(flow, edgeShape));
            }

            // This second pass runs after all nodes are mapped, because a data link needs its
            // task's flow node; AddDataAssociation itself filters out edges that are not data
            // links.
            foreach (IShape edgeShape in edgeShapes)
            {
                AddDataAssociation(edgeShape, nodes, culture);
            }

            // Runs last because the pool box is taken from every plane shape added so far,
            // including the data shapes from the previous pass.
            AddCollaborationAndLanes(token, diagram, layouter, nodes);
        }

        /// <summary>
        /// An input edge ("CT_IS_INP_FOR") runs from the data shape to the task, an output edge
        /// ("CT_HAS_OUT") from the task to the data shape. Each data item becomes one data object;
        /// each data shape a reference to it and an input or output of the task.
        /// </summary>
        private void AddDataAssociation(IShape edgeShape, IDictionary<IPrimaryKey, BpmlFlowNode> nodes, CultureInfo culture)
        {
            bool isInput = edgeShape.Item.Type == "CT_IS_INP_FOR";
            if (!isInput && edgeShape.Item.Type != "CT_HAS_OUT")
            {
                return;
            }

            // Only the first source and the first target shape of the edge are looked at.
            IShape sourceShape = edgeShape.GetSourceShapes().FirstOrDefault();
            IShape targetShape = edgeShape.GetTargetShapes().FirstOrDefault();
            // For an input edge from data shape D to task T, ioShape is D and taskShape is T; for
            // an output edge from T to D the roles swap but the results are the same.
            IShape ioShape = isInput ? sourceShape : targetShape;
            IShape taskShape = isInput ? targetShape : sourceShape;
            // The link is dropped when an end is missing, the data shape has no item, the task
            // shape was not exported, or its flow node is not a BpmlTask.
            if (ioShape?.Item == null || taskShape == null
                || !nodes.TryGetValue(taskShape.PrimaryKey, out BpmlFlowNode node) || !(node is BpmlTask task))
            {
                return;
            }

            // Data objects are shared by item origin key: two shapes of the same item give one
            // data object, but each edge still adds its own reference below.
            BpmlDataObject dataObject = _dataObjects.FirstOrDefault(d => d.ItemOriginKey == ioShape.Item.OriginKey);
            if (dataObject == null)
            {
                dataObject = new BpmlDataObject(Container, ioShape.Item);
                _dataObjects.Add(dataObject);
            }
            var reference = new BpmlDataObjectReference(dataObject, ioShape.Item, null);
            _dataObjectReferences.Add(reference);

            if (task.IoSpecification == null)
            {
                // Created on the first data link of the task, keyed by the task's
                // ReferenceOriginKey.
                task.IoSpecification = new BpmlInputOutputSpecification(task.ReferenceOriginKey);
            }

            BpmlDataHandover handover;
            if (isInput)
            {
                // Looked up by item origin key, so a second link between this task and the same
                // data item reuses the input instead of adding another.
                BpmlDataInput input = task.IoSpecification.FindDataInput(ioShape.Item.OriginKey);
                if (input == null)
                {
                    input = new BpmlDataInput(Container, ioShape);
                    task.IoSpecification.AddDataInput(input);
                }
                handover = input;
            }
            else
            {
                BpmlDataOutput output = task.IoSpecification.FindDataOutput(ioShape.Item.OriginKey);
                if (output == null)
                {
                    output = new BpmlDataOutput(Container, ioShape);
                    task.IoSpecification.AddDataOutput(output);
                }
                handover = output;
            }

            // The association ties the new reference to the task's input or output handover; it is
            // added to the task on the side matching the edge direction.
            BpmlDataAssociation association = Container.ObjectFactory.TestAndCreateInputOutputAssociation(isInput, Container, edgeShape, reference, handover, culture);
            if (isInput)
            {
                task.AddDataInputAssociation(association);
            }
            else
            {
                task.AddDataOutputAssociation(association);
            }

            BpmnPlane plane = Container.ExportDiagram.Plane;
            plane.AddShape(new BpmnShape(Container, handover, reference, ioShape));
            // Edge ends follow the data flow: an input runs from the reference id to the task id,
            // an output from the task id to the reference id.
            plane.AddEdge(new BpmnEdge(association, edgeShape, isInput ? reference.Id : task.Id, isInput ? task.Id : reference.Id));
        }

        /// <summary>
        /// The diagram is one pool, a participant of the container's collaboration that spans
        /// all flow nodes. The lanes come from the layouter's lane detection; a lane spans the
        /// width of the pool and the height of its flow nodes, and lanes without flow nodes are
        /// left out.
        /// </summary>
        private void AddCollaborationAndLanes(ContextToken token, IDiagram diagram, Layouter layouter, IDictionary<IPrimaryKey, BpmlFlowNode> nodes)
        {
            BpmnPlane plane = Container.ExportDiagram.Plane;
            var collaboration = new BpmlCollaboration(Container, diagram);
            var participant = new BpmlPartcipant(Container, this, diagram);
            collaboration.AddParticipant(participant);
            // Covers every plane shape that has a diagram shape at this point, that is the flow
            // nodes and data shapes, before the pool and lane shapes are added.
            collaboration.BoundingBox = GetBounds(plane.Shapes.Where(s => s.Shape != null).Select(s => s.Shape));
            Container.Collaboration = collaboration;
            plane.AddShape(new BpmnShape(Container, participant, collaboration.BoundingBox, true));

            // A missing layouter, provider set or lane provider gives a null here and, like an
            // empty result, means no lanes.
            IDiagramLaneInfo laneInfo = layouter?.Providers?.LaneDetectionProvider?.GetLaneInfo(diagram, token);
            if (laneInfo == null || laneInfo.IsEmpty)
            {
                return;
            }

            var laneSet = new BpmlLaneSet(diagram.OriginKey, Container);
            foreach (KeyValuePair<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneShapes in laneInfo.LaneInfos)
            {
                // Only shapes that became flow nodes count toward a lane; a lane holding only data
                // or unexported shapes is skipped.
                List<KeyValuePair<IPrimaryKey, IShape>> laneNodes = laneShapes.Value.Where(s => nodes.ContainsKey(s.Key)).ToList();
                if (laneNodes.Count == 0)
                {
                    continue;
                }

                // Without an entity the lane gets a fresh Guid, so its id differs between exports
                // of the same diagram.
                string originKey = laneShapes.Key.Entities?.FirstOrDefault()?.OriginKey ?? Guid.NewGuid().ToString();
                var lane = new BpmlLane(Container, originKey, laneShapes.Key.Name);
                foreach (KeyValuePair<IPrimaryKey, IShape> laneNode in laneNodes)
                {
                    lane.AddFlowNodeRef(new BpmlFlowNodeRef(nodes[laneNode.Key].Id));
                }

                RectangleF bounds = GetBounds(laneNodes.Select(s => s.Value));
                // With a pool at X 10 and width 500, and lane nodes spanning Y 100 to 180, the
                // lane becomes (10, 100, 500, 80).
                lane.BoundingBox = new RectangleF(collaboration.BoundingBox.X, bounds.Y, collaboration.BoundingBox.Width, bounds.Height);
                laneSet.AddLane(lane);
                plane.AddShape(new BpmnShape(Container, lane, true));
            }

            // LaneSet stays null when no lane was kept, so no laneSet element is written.
            if (laneSet.Lanes.Length > 0)
            {
                LaneSet = laneSet;
            }
        }

        /// <summary>
        /// Returns the smallest rectangle that holds every shape's position and size, or
        /// RectangleF.Empty when there are no shapes.
        /// </summary>
        private static RectangleF GetBounds(IEnumerable<IShape> shapes)
        {
            RectangleF? bounds = null;
            foreach (IShape shape in shapes)
            {
                var rectangle = new RectangleF(shape.Position, shape.Size);
                // The first shape seeds the result; for example (0,0,10,10) united with
                // (20,5,10,10) gives (0,0,30,15).
                bounds = bounds.HasValue ? RectangleF.Union(bounds.Value, rectangle) : rectangle;
            }
            return bounds ?? RectangleF.Empty;
        }
    }
}
