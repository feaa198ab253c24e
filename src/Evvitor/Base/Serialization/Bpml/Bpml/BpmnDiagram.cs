/*
 * Root diagram element for BPMN DI output. It names the diagram, writes a resolution attribute and
 * holds one plane tied to the process.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    public class BpmnDiagram : BpmlBaseElement
    {
        public const string IdPrefixDef = "Diagram";
        [XmlAttribute("resolution")]
        public string Resolution { get; set; } = "96.0";

        public BpmnDiagram()
        {
            Plane = new BpmnPlane();
        }

        /// <summary>
        /// A null process throws. The diagram id and the plane id both derive from
        /// process.Diagram.OriginKey, while the name comes from the diagram argument.
        /// </summary>
        public BpmnDiagram(BpmlProcess process, IDiagram diagram)
            : this()
        {
            if (process == null)
            {
                throw new ArgumentNullException("process");
            }

            Id = "Diagram_" + process.Diagram.OriginKey;
            Plane = new BpmnPlane(process);
            Name = process.Container.GetDisplayName(diagram);
        }

        [XmlAttribute("id")]
        public string Id { get; set; }
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlElement("BPMNPlane", Order = 2,
            Namespace = "http://www.omg.org/spec/BPMN/20100524/DI")]
        public BpmnPlane Plane { get; set; }
    }
}
