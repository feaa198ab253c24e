/*
 * Builds the DI shape for a flow node, a data object reference, a lane or a participant. Each
 * constructor sets bpmnElement to the referenced element's id, an id prefixed "BPMNShape_", bounds
 * scaled by the container's ResolutionScale, and a stereotype. The stereotype is not written, but
 * it decides where BpmnPlane puts the shape and whether isExpanded and isHorizontal are emitted.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmnShape : BpmlBaseElement
    {
        /// <summary>
        /// Unknown comes from the parameterless constructor, and Lane is used for both lanes and
        /// participants.
        /// </summary>
        public enum BpmnShapeStereotype
        {
            Unknown,
            StructureNode,
            IoData,
            Lane
        }

        public BpmnShape()
        {
            Stereotype = BpmnShapeStereotype.Unknown;
        }

        public BpmnShape(BpmlDefinitions container, BpmlFlowNode flowNode, IShape shape)
        {
            if (flowNode == null)
            {
                throw new ArgumentNullException("flowNode");
            }

            Shape = shape;
            ElementRef = flowNode.Id;
            Id = "BPMNShape_" + Shape.OriginKey;
            // Start, intermediate and end events get square bounds centred in the shape's box;
            // other nodes keep the shape's size.
            if (flowNode is BpmlStartEvent || flowNode is BpmlIntermediateEvent || flowNode is BpmlEndEvent)
            {
                Bounds = new OmgdcBounds(Shape, container.ResolutionScale, true);
            }
            else
            {
                Bounds = new OmgdcBounds(Shape, container.ResolutionScale);
            }
            Stereotype = BpmnShapeStereotype.StructureNode;
        }

        public BpmnShape(BpmlDefinitions container, BpmlDataHandover io, BpmlDataObjectReference dataObjectRef,
                         IShape shape)
        {
            if (io == null)
            {
                throw new ArgumentNullException("io");
            }

            if (dataObjectRef == null)
            {
                throw new ArgumentNullException("dataObjectRef");
            }

            Shape = shape;
            ElementRef = dataObjectRef.Id;
            Id = "BPMNShape_" + dataObjectRef.ReferenceOriginKey;
            // Bounds come from io.Shape, while the stored Shape is the shape argument.
            Bounds = new OmgdcBounds(io.Shape, container.ResolutionScale);
            Stereotype = BpmnShapeStereotype.IoData;
        }

        public BpmnShape(BpmlDefinitions container, BpmlLane lane, bool isHorizontal)
        {
            if (lane == null)
            {
                throw new ArgumentNullException("lane");
            }

            // Lane and participant shapes write isHorizontal as given and isExpanded as false.
            Stereotype = BpmnShapeStereotype.Lane;

            ElementRef = lane.Id;
            Id = "BPMNShape_" + lane.ItemOriginKey;
            Bounds = new OmgdcBounds(lane.BoundingBox, container.ResolutionScale);
            IsHorizontal = isHorizontal;
            IsExpanded = false;
        }

        public BpmnShape(BpmlDefinitions container, BpmlPartcipant participant, RectangleF boundingBox, bool isHorizontal)
        {
            if (participant == null)
            {
                throw new ArgumentNullException("participant");
            }

            Stereotype = BpmnShapeStereotype.Lane;

            ElementRef = participant.Id;
            Id = "BPMNShape_" + participant.OriginKey;
            Bounds = new OmgdcBounds(boundingBox, container.ResolutionScale);
            IsHorizontal = isHorizontal;
            IsExpanded = false;
        }

        [XmlElement("Bounds", Order = 2, Namespace = "http://www.omg.org/spec/DD/20100524/DC")]
        public OmgdcBounds Bounds { get; set; }

        [XmlAttribute("bpmnElement")]
        public string ElementRef { get; set; }
        [XmlAttribute("id")]
        public string Id { get; set; }
        [XmlAttribute("isExpanded")]
        public bool IsExpanded { get; set; }

        [XmlAttribute("isHorizontal")]
        public bool IsHorizontal { get; set; }

        /// <summary>
        /// Internal, so the XML serializer does not write it.
        /// </summary>
        internal IShape Shape { get; set; }
        [XmlIgnore]
        public BpmnShapeStereotype Stereotype { get; set; }

        /// <summary>
        /// Only lane-stereotyped shapes emit isExpanded and isHorizontal; for all other shapes the
        /// serializer skips both.
        /// </summary>
        public bool ShouldSerializeIsExpanded()
        {
            return Stereotype == BpmnShapeStereotype.Lane;
        }

        public bool ShouldSerializeIsHorizontal()
        {
            return Stereotype == BpmnShapeStereotype.Lane;
        }
    }
}
