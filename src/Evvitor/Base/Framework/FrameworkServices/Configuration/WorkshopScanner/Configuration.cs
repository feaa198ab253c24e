/*
 * Holds one scanner configuration read from XML: the diagram type it targets, given as an
 * attribute, and its shape conversions in document order.
 */
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.WorkshopScanner
{
    public class Configuration
    {
        [XmlAttribute]
        public string TargetDiagramType { get; set; }
        [XmlElement("ShapeConversion", Order = 0)]
        public List<ShapeConversion> OrderedConversions { get; } = new List<ShapeConversion>();
    }
}
