/*
 * Builds the DI edge for a sequence flow or a data association. The constructor records the flow's
 * id as bpmnElement and an id from the edge shape's origin key, and keeps the flow itself.
 * Waypoints are not stored but computed on each read from the container's edge information for
 * that flow, so they reflect the container's state at serialization time.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmnEdge : BpmlBaseElement
    {
        /// <summary>
        /// The flow this edge draws. It is null only after the parameterless constructor, and its
        /// type selects which edge information the waypoints come from.
        /// </summary>
        private readonly BpmlFlowElement _connection;

        public BpmnEdge()
        {
            _connection = null;
        }

        /// <summary>
        /// Sequence flows set no source or target element, so both attributes are left out of the
        /// XML.
        /// </summary>
        public BpmnEdge(BpmlSequenceFlow connection, IShape edgeShape)
            : this()
        {
            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }

            if (connection is BpmlSequenceFlow)
            {
                var sf = (BpmlSequenceFlow) connection;
                ElementRef = sf.Id;
            }
            else
            {
                throw new System.ArgumentException("The 'edge' bust be either of type '" +
                                                   typeof (BpmlSequenceFlow).Name + "' or '" +
                                                   typeof (BpmlDataAssociation).Name + "' but is '" +
                                                   connection.GetType().Name + "'.");
            }
            Id = "BPMNEdge_" + edgeShape.OriginKey;
            _connection = connection;
            SourceElement = null;
            TargetElement = null;
        }

        /// <summary>
        /// Data associations also name their source and target elements, which are written when not
        /// blank.
        /// </summary>
        public BpmnEdge(BpmlDataAssociation connection, IShape edgeShape, string sourceElement, string targetElement)
            : this()
        {
            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }

            if (connection is BpmlDataAssociation)
            {
                var da = (BpmlDataAssociation) connection;
                ElementRef = da.Id;
            }
            else
            {
                throw new System.ArgumentException("The 'edge' bust be either of type '" +
                                                   typeof (BpmlSequenceFlow).Name + "' or '" +
                                                   typeof (BpmlDataAssociation).Name + "' but is '" +
                                                   connection.GetType().Name + "'.");
            }
            Id = "BPMNEdge_" + edgeShape.OriginKey;
            _connection = connection;
            SourceElement = sourceElement;
            TargetElement = targetElement;
        }

        [XmlAttribute("bpmnElement")]
        public string ElementRef { get; set; }
        [XmlAttribute("id")]
        public string Id { get; set; }
        [XmlAttribute("sourceElement")]
        public string SourceElement { get; set; }
        [XmlAttribute("targetElement")]
        public string TargetElement { get; set; }

        [XmlElement("waypoint", Order = 2,
            Namespace = "http://www.omg.org/spec/DD/20100524/DI")]
        public OmgdiWaypoint[] Waypoints
        {
            // Joins the points of every shape of the edge in order, each scaled by the container's
            // ResolutionScale and rounded. For example, an edge drawn as two shapes with 2 and 3
            // points yields 5 waypoints.
            get
            {
                // An edge made by the parameterless constructor has no flow and yields an empty
                // array.
                if (_connection == null)
                {
                    return new OmgdiWaypoint[0];
                }
                if (_connection is BpmlSequenceFlow)
                {
                    var waypoints = new System.Collections.Generic.List<OmgdiWaypoint>();
                    var shapes = _connection.Container.SequenceFlowEdgeInformation.GetShapesOfEdge(
                        ((BpmlSequenceFlow) _connection).ItemOriginKey);
                    foreach (var edgeShape in shapes)
                    {
                        foreach (var controlPoint in edgeShape.Points)
                        {
                            waypoints.Add(new OmgdiWaypoint(controlPoint, _connection.Container.ResolutionScale));
                        }
                    }
                    return waypoints.ToArray();
                }
                else
                {
                    // The constructors accept only the two flow kinds, so any other connection
                    // here is a data association, read from the association edge information.
                    var waypoints = new System.Collections.Generic.List<OmgdiWaypoint>();
                    var shapes = _connection.Container.AssociationEdgeInformation.GetShapesOfEdge(
                        ((BpmlDataAssociation) _connection).ItemOriginKey);
                    foreach (var edgeShape in shapes)
                    {
                        foreach (var controlPoint in edgeShape.Points)
                        {
                            waypoints.Add(new OmgdiWaypoint(controlPoint, _connection.Container.ResolutionScale));
                        }
                    }
                    return waypoints.ToArray();
                }
            }
            // Assigned values are dropped. The setter only lets the XML serializer treat the
            // property as writable.
            set { }
        }

        /// <summary>
        /// XmlSerializer calls ShouldSerializeX methods to decide on the attribute, so null, empty
        /// or whitespace-only values are omitted.
        /// </summary>
        public bool ShouldSerializeSourceElement()
        {
            return !string.IsNullOrWhiteSpace(SourceElement);
        }

        public bool ShouldSerializeTargetElement()
        {
            return !string.IsNullOrWhiteSpace(TargetElement);
        }
    }
}
