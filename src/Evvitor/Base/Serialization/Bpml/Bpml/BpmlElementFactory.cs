/*
 * Turns diagram shapes and connections into BPMN serialization objects, and supplies the type
 * list, namespaces and root element that XML serialization of those objects needs.
 * TestAndCreateProcessStep picks a flow node class from the item's type string and, for events,
 * attaches a type definition from CreateEvent. TestAndCreateSequenceFlow and
 * TestAndCreateInputOutputAssociation record edges in the BpmlDefinitions container's edge
 * information before they build anything from them. Sequence flows find their end points among the
 * container's ExportDiagram plane shapes by OriginKey suffix, so those diagram shapes must exist
 * before flows are created. Any call can return null, which means nothing is emitted for that
 * shape or edge.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Serialization.Bpml.Bpml.BpmlEvents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Every public member is virtual, so a derived factory can swap single mappings or namespaces
    /// while keeping the rest.
    /// </summary>
    public class BpmlElementFactory
    {

        #region CONSTRUCTORS...

        /// <summary>
        /// Paramerterized Constructor.
        /// </summary>
        /// <param name="pluginOptions"></param>
        public BpmlElementFactory(PluginOptions pluginOptions)
        {
            // Options may be null; the sequence-flow code reads them only through null-conditional
            // access, so null options just turn off error logging.
            this.PluginOptions = pluginOptions;
        }

        /// <summary>
        /// hide C-TOR
        /// </summary>
        private BpmlElementFactory()
        {
        }

        #endregion

        #region PROPERTIES...

        /// <summary>
        /// Gets or Sets the options of this plugin.
        /// </summary>
        protected PluginOptions PluginOptions { get; set; }

        #endregion

        #region METHODS...

        /// <summary>
        /// Returns null when the ATX_EV_TYPE attribute is missing, is not a string, is NONE,
        /// MULTIPLE or PAR_MULTIPLE, or is an unrecognised value; each event node then gets a null
        /// TypeDefinition.
        /// </summary>
        private static BpmlEvents.EventTypeDefinition CreateEvent(Framework.IShape shape)
        {
            // The attribute is read with the invariant culture and cast with "as", so a non-string
            // value becomes null and falls through to the final return.
            var eventType = StorageUtility.GetAttributeValue(shape.Item, "ATX_EV_TYPE", CultureInfo.InvariantCulture) as string;
            if (eventType != null)
            {
                switch (eventType)
                {
                    case "AVTX_EV_TYPE_NONE":
                        break;
                    case "AVTX_EV_TYPE_CANCEL":
                        return new BpmlCancelEvent();

                    case "AVTX_EV_TYPE_COMPENSATION":
                        return new BpmlCompensationEvent();

                    case "AVTX_EV_TYPE_CONDITIONAL":
                        return new BpmlConditionalEvent();

                    case "AVTX_EV_TYPE_ERROR":
                        return new BpmlErrorEvent();

                    case "AVTX_EV_TYPE_ESCALATION":
                        return new BpmlEscalationEvent();

                    case "AVTX_EV_TYPE_LINK":
                        return new BpmlLinkEvent();

                    case "AVTX_EV_TYPE_MESSAGE":
                        return new BpmlMessageEvent();

                    // MULTIPLE and PAR_MULTIPLE break out of the switch like NONE and produce no
                    // definition.
                    case "AVTX_EV_TYPE_MULTIPLE":
                        break;

                    case "AVTX_EV_TYPE_PAR_MULTIPLE":
                        break;

                    case "AVTX_EV_TYPE_SIGNAL":
                        return new BpmlSignalEvent();

                    case "AVTX_EV_TYPE_TERMINATE":
                        return new BpmlTerminateEvent();

                    case "AVTX_EV_TYPE_TIMER":
                        return new BpmlTimerEvent();
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the process from the options argument, not from the factory's own PluginOptions.
        /// </summary>
        public virtual BpmlProcess CreateProcess(IDiagram diagram, BpmlDefinitions container, PluginOptions pluginOptions)
        {
            return new BpmlProcess(container, pluginOptions);
        }

        /// <summary>
        /// Lists the element classes and the concrete event definition classes, so a serializer can
        /// know the derived types that sit behind base-typed properties; the sequence is lazy and
        /// rebuilt on each enumeration.
        /// </summary>
        public virtual IEnumerable<Type> GetAllTypes()
        {
            yield return typeof(BpmlDefinitions);
            yield return typeof(BpmlProcess);
            yield return typeof(BpmlFlowNode);
            yield return typeof(BpmlExclusiveGateway);
            yield return typeof(BpmlInclusiveGateway);
            yield return typeof(BpmlParallelGateway);
            yield return typeof(BpmlSequenceFlow);
            yield return typeof(BpmlReceiveTask);
            yield return typeof(BpmlServiceTask);
            yield return typeof(BpmlUserTask);
            yield return typeof(BpmlTask);
            yield return typeof(BpmlSendTask);
            yield return typeof(BpmlManualTask);
            yield return typeof(BpmlBusinessRuleTask);
            yield return typeof(BpmlScriptTask);
            yield return typeof(BpmlLaneSet);
            yield return typeof(BpmlLane);
            yield return typeof(BpmlFlowNodeRef);
            yield return typeof(BpmlInputOutputSpecification);
            yield return typeof(BpmlDataAssociation);
            yield return typeof(BpmlDataObject);
            yield return typeof(BpmlDataObjectReference);
            yield return typeof(BpmlDataInput);
            yield return typeof(BpmlDataOutput);
            yield return typeof(BpmlStartEvent);
            yield return typeof(BpmlIntermediateEvent);
            yield return typeof(BpmlEndEvent);
            yield return typeof(BpmlCancelEvent);
            yield return typeof(BpmlCompensationEvent);
            yield return typeof(BpmlConditionalEvent);
            yield return typeof(BpmlErrorEvent);
            yield return typeof(BpmlEscalationEvent);
            yield return typeof(BpmlLinkEvent);
            yield return typeof(BpmlMessageEvent);
            yield return typeof(BpmlSignalEvent);
            yield return typeof(BpmlTerminateEvent);
            yield return typeof(BpmlTimerEvent);
        }

        /// <summary>
        /// Keep this in step with the empty-prefix entry in GetNamespaces, which holds the same
        /// model namespace.
        /// </summary>
        public virtual string GetDefaultNamesspace()
        {
            return @"http://www.omg.org/spec/BPMN/20100524/MODEL";
        }

        /// <summary>
        /// Each tuple is (prefix, namespace URI); the empty prefix makes the BPMN model namespace
        /// the default, so model elements are written without a prefix.
        /// </summary>
        public virtual IEnumerable<Tuple<string, string>> GetNamespaces()
        {
            yield return new Tuple<string, string>("", @"http://www.omg.org/spec/BPMN/20100524/MODEL");
            yield return new Tuple<string, string>("bpmndi", @"http://www.omg.org/spec/BPMN/20100524/DI");
            yield return new Tuple<string, string>("omgdc", @"http://www.omg.org/spec/DD/20100524/DC");
            yield return new Tuple<string, string>("omgdi", @"http://www.omg.org/spec/DD/20100524/DI");
            // The "sym" prefix matches the namespace used for the evvitorAttributes and evvitorSvg
            // extension elements.
            yield return new Tuple<string, string>("sym", @"http://schemas.modeling.example/plugins/bpmn/v2");
        }

        /// <summary>
        /// The target namespace is left empty.
        /// </summary>
        public virtual string GetTargetNamesspace()
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns a new, empty overrides object on each call, so no serialization attribute is
        /// remapped unless a subclass overrides this.
        /// </summary>
        public virtual XmlAttributeOverrides GetXmlAttributeOverrides()
        {
            return new XmlAttributeOverrides();
        }

        public virtual XmlRootAttribute GetXmlRootAttribute()
        {
            // definitions must be the root element
            return new XmlRootAttribute("definitions");
        }

        /// <summary>
        /// The first time an edge item is seen it is registered with AddConnection; later calls for
        /// the same item use AddConnectionsNextEdge instead. The direction follows isInput: for
        /// input, the data object reference id is the source and the handover id the target; for
        /// output the two ids are swapped.
        /// </summary>
        public virtual BpmlDataAssociation TestAndCreateInputOutputAssociation(bool isInput, BpmlDefinitions container, IShape edgeShape, BpmlDataObjectReference ioDataObjectReference, BpmlDataHandover inOutPut, CultureInfo culture)
        {
            if (!container.AssociationEdgeInformation.ContainsEdge(edgeShape.Item))
            {
                container.AssociationEdgeInformation.AddConnection(edgeShape);
            }
            else
            {
                container.AssociationEdgeInformation.AddConnectionsNextEdge(edgeShape);
            }

            if (isInput)
            {
                return new BpmlDataInputAssociation(edgeShape.Item, ioDataObjectReference.Id, inOutPut.Id, container);
            }
            return new BpmlDataOutputAssociation(edgeShape.Item, inOutPut.Id, ioDataObjectReference.Id, container);
        }

        /// <summary>
        /// Returns null for a null shape or item, for condition shapes, and for container, view or
        /// unknown item types; null means no flow node is emitted.
        /// </summary>
        public virtual BpmlFlowNode TestAndCreateProcessStep(BpmlDefinitions container, IShape shape, CultureInfo culture, bool exportEvvitorAttributes)
        {
            if (shape == null)
            {
                return null;
            }

            if (shape.Item == null)
            {
                return null;
            }

            // The shape is changed in place: a blank OriginKey gets a new GUID, so later lookups
            // that match diagram ids by OriginKey suffix have a key to match, since EndsWith with
            // an empty string matches every id.
            if (string.IsNullOrWhiteSpace(shape.OriginKey))
            {
                shape.OriginKey = Guid.NewGuid().ToString();
            }

            switch (shape.Item.Type)
            {
                // For a function, the ATX_FUNC_TYPE attribute selects the task kind; a missing,
                // non-string or unlisted value falls through to a plain BpmlTask.
                case "OT_FUNC":
                    var type = StorageUtility.GetAttributeValue(shape.Item, "ATX_FUNC_TYPE", CultureInfo.InvariantCulture) as string;
                    if (type != null)
                    {
                        switch (type)
                        {
                            case "AVTX_FUNC_TYPE_SEND":
                                return new BpmlSendTask(container, shape.Item, culture, exportEvvitorAttributes);

                            case "AVTX_FUNC_TYPE_RECEIVE":
                                return new BpmlReceiveTask(container, shape.Item, culture, exportEvvitorAttributes);

                            case "AVTX_FUNC_TYPE_USER":
                                return new BpmlUserTask(container, shape.Item, culture, exportEvvitorAttributes);

                            case "AVTX_FUNC_TYPE_MANUAL":
                                return new BpmlManualTask(container, shape.Item, culture, exportEvvitorAttributes);

                            case "AVTX_FUNC_TYPE_BUSINESS_RULE":
                                return new BpmlBusinessRuleTask(container, shape.Item, culture, exportEvvitorAttributes);

                            case "AVTX_FUNC_TYPE_SERVICE":
                                return new BpmlServiceTask(container, shape.Item, culture, exportEvvitorAttributes);

                            case "AVTX_FUNC_TYPE_SCRIPT":
                                return new BpmlScriptTask(container, shape.Item, culture, exportEvvitorAttributes);
                        }
                    }
                    return new BpmlTask(container, shape.Item, culture, exportEvvitorAttributes);

                case "OTX_EV_START":
                    // Start, end and intermediate events get their TypeDefinition from
                    // CreateEvent, which may be null.
                    return new BpmlStartEvent(container, shape.Item, culture, exportEvvitorAttributes) { TypeDefinition = CreateEvent(shape) };

                case "OTX_EV_END":
                    return new BpmlEndEvent(container, shape.Item, culture, exportEvvitorAttributes) { TypeDefinition = CreateEvent(shape) };

                case "OTX_EV_INTERMEDIATE":
                    return new BpmlIntermediateEvent(container, shape.Item, culture, exportEvvitorAttributes) { TypeDefinition = CreateEvent(shape) };

                case "OTX_RULE_AND":

                    return new BpmlParallelGateway(container, shape.Item, culture, exportEvvitorAttributes);

                case "OTX_RULE_OR":

                    return new BpmlInclusiveGateway(container, shape.Item, culture, exportEvvitorAttributes);

                case "OTX_RULE_XOR":

                    return new BpmlExclusiveGateway(container, shape.Item, culture, exportEvvitorAttributes);

                case "OTX_FUNC_CONDITION":

                    // A condition shape is not a node of its own: it is passed to Combine together
                    // with its first incoming and first outgoing structure connection (null when
                    // there is none), and no flow node is returned.
                    container.SequenceFlowEdgeInformation.Combine(shape.GetSourceShapes().FirstOrDefault(s => s.IsStructureConnection()), shape, shape.GetTargetShapes().FirstOrDefault(s => s.IsStructureConnection()), culture);
                    return null;

                case "OTX_SUB_PROCESS":
                // Sub processes and detail processes both map to BpmlSubProcess.
                case "OTX_DETAIL_PROCESS":

                    return new BpmlSubProcess(container, shape.Item, culture, exportEvvitorAttributes);

                case "OTX_MAIN_PROCESS":
                case "OTX_VIEW":
                case "OTX_SUB_CATEGORY":
                default:
                    return null;
            }
        }

        /// <summary>
        /// Rejects items that are not connections and logs them. An edge not yet in the container
        /// is registered as a single-edge connection only when both its first source and first
        /// target shapes are structure-building. The flow is then built only for the edge that its
        /// recorded chain starts with, and it links the diagram shapes of the chain's predecessor
        /// and successor.
        /// </summary>
        public virtual BpmlSequenceFlow TestAndCreateSequenceFlow(BpmlDefinitions container, IShape edgeShape, CultureInfo culture)
        {
            IItem edgeItem = edgeShape.Item;

            if (edgeItem.Kind != ItemKind.CXN)
            {
                this.PluginOptions?.EventLog?.LogEvent(this.GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnderlayingItemForEdgeShape_0_IsNoConnection, edgeShape.OriginKey);
                return null;
            }

            // An edge already recorded, such as one taken in by Combine, skips these checks and is
            // not registered again.
            if (!container.SequenceFlowEdgeInformation.ContainsFlowEdge(edgeItem))
            {
                var firstSrcShape = edgeShape.GetSourceShapes().FirstOrDefault();
                if (firstSrcShape == null)
                {
                    this.PluginOptions?.EventLog?.LogEvent(this.GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineStructureBuildingSourceShapeForEdgeShape_0, edgeShape.OriginKey);
                    return null;
                }

                // A source that is not structure-building returns null without a log entry.
                if (!firstSrcShape.IsStructureBuilding())
                {
                    // skip link element
                    return null;
                }

                var firstTgtShape = edgeShape.GetTargetShapes().FirstOrDefault();
                if (firstTgtShape == null)
                {
                    this.PluginOptions?.EventLog?.LogEvent(this.GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineStructureBuildingTargetShapeForEdgeShape_0, edgeShape.OriginKey);
                    return null;
                }

                if (!firstTgtShape.IsStructureBuilding())
                {
                    // skip link element
                    return null;
                }

                container.SequenceFlowEdgeInformation.AddSingleEdgeConnection(edgeShape);
            }

            // The start and end shapes come from the edge information, not from the edge itself,
            // so a recorded chain of edges yields one flow.
            var srcShape = container.SequenceFlowEdgeInformation.GetStartShape(edgeItem);
            if (srcShape == null)
            {
                this.PluginOptions?.EventLog?.LogEvent(this.GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineMatchingEdgeShape_0_FromEdgeInformation, edgeShape.OriginKey);
                return null;
            }

            // Example: if edges A and B form one recorded chain whose start shape is A, then the
            // call for B finds A, the keys differ, and it returns null; the call for A builds the
            // single flow.
            if (!srcShape.PrimaryKey.Equals(edgeShape.PrimaryKey))
            {
                // connection is embedded in another one => no seperate definition required
                return null;
            }

            var predShape = srcShape.GetSourceShapes().FirstOrDefault();
            if (predShape == null)
            {
                this.PluginOptions?.EventLog?.LogEvent(this.GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineSourceShapeForEdgeShape_0, edgeShape.OriginKey);
                return null;
            }

            // The predecessor's diagram shape is the first plane shape whose Id ends with its
            // OriginKey, compared case-insensitively; when there is no match the method returns
            // null without logging.
            var predBpmnShape = container.ExportDiagram.Plane.Shapes.FirstOrDefault(s => s.Id.EndsWith(predShape.OriginKey, StringComparison.OrdinalIgnoreCase));
            if (predBpmnShape == null)
            {
                return null;
            }

            var tgtShape = container.SequenceFlowEdgeInformation.GetEndShape(edgeItem);
            if (tgtShape == null)
            {
                this.PluginOptions?.EventLog?.LogEvent(this.GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineMatchingEdgeShape_0_FromEdgeInformation, edgeShape.OriginKey);
                return null;
            }

            // The successor is the first target of the chain's end shape, not of the edge passed
            // in.
            var succShape = tgtShape.GetTargetShapes().FirstOrDefault();
            if (succShape == null)
            {
                this.PluginOptions?.EventLog?.LogEvent(this.GetType(), System.Diagnostics.TraceEventType.Error, 0, Properties.Resources.Error_UnableToDetermineTargetShapeForEdgeShape_0, edgeShape.OriginKey);
                return null;
            }

            // The same suffix lookup as for the predecessor, and it also returns null without
            // logging.
            var succBpmnShape = container.ExportDiagram.Plane.Shapes.FirstOrDefault(s => s.Id.EndsWith(succShape.OriginKey, StringComparison.OrdinalIgnoreCase));
            if (succBpmnShape == null)
            {
                return null;
            }

            // The flow is built from the edge item and the two diagram shapes, not from the model
            // items.
            return new BpmlSequenceFlow(edgeItem, predBpmnShape, succBpmnShape, container);
        }
        #endregion        
    }
}
