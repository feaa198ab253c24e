/*
 * Holds a facet view's structure nodes; XML RootElement elements are read as RootElementNode
 * entries, and the list starts empty, never null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules {

    public class Structure {

        public Structure() {

            this.Nodes = new List<StructureNode>();
        }

        [XmlElement("RootElement", Type = typeof(RootElementNode), Order = 0)]
        public List<StructureNode> Nodes { get; }
    }
}
