/*
 * DI plane linking the diagram to a process. It holds the shapes and edges written under it, with
 * shapes before edges. Shapes are added so that lane-stereotyped shapes, which include
 * participants, stay ahead of all others.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmnPlane : BpmlBaseElement
    {
        public const string IdPrefixDef = "Plane";

        public BpmnPlane()
        {
        }

        /// <summary>
        /// A null process throws. ElementRef is the process id, and Id comes from the process
        /// diagram's origin key.
        /// </summary>
        public BpmnPlane(BpmlProcess process)
                : this()
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            ElementRef = process.Id;
            Id = "Plane_" + process.Diagram.OriginKey;
        }

        [XmlElement("BPMNEdge", Order = 3, Type = typeof (BpmnEdge),
            Namespace = "http://www.omg.org/spec/BPMN/20100524/DI")]
        public ObservableCollection<BpmnEdge> Edges { get; } = new ObservableCollection<BpmnEdge>();

        [XmlAttribute("bpmnElement")]
        public string ElementRef { get; set; }
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlElement("BPMNShape", Order = 2,
            Namespace = "http://www.omg.org/spec/BPMN/20100524/DI")]
        public ObservableCollection<BpmnShape> Shapes { get; } = new ObservableCollection<BpmnShape>();

        public void AddEdge(BpmnEdge edge)
        {
            Edges.Add(edge);
        }

        public void AddShape(BpmnShape shape)
        {
            // Lane shapes must be the first in the shapes list of the plane
            if (shape.Stereotype == BpmnShape.BpmnShapeStereotype.Lane)
            {
                // Lane shapes go after the leading run of lanes, keeping their insertion order,
                // while others are appended. Example: with [L1, T1], adding L2 counts p = 1 and
                // gives [L1, L2, T1].
                var p = 0;
                for (var i = 0; i < Shapes.Count; i++)
                {
                    if (Shapes[i].Stereotype != BpmnShape.BpmnShapeStereotype.Lane)
                    {
                        break;
                    }
                    p++;
                }
                Shapes.Insert(p, shape);
            }
            else
            {
                Shapes.Add(shape);
            }
        }
    }
}
