using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.WorkshopScanner
{
    /// <summary>
    /// Contains the shape conversion that should be executed if a shape is missing
    /// </summary>
    public class ShapeConversion
    {
        /// <summary>
        /// The shape key of the shape that needs to be converted
        /// </summary>
        [  XmlAttribute]
        public string Replaced { get; set; }
        /// <summary>
        /// The shape key of the new shape
        /// </summary>
        [  XmlAttribute]
        public string Target { get; set; }
        /// <summary>
        /// Collection of paths which must be available in order to convert to the target shape
        /// </summary>
        [  XmlElement("Path", Order = 0)]
        public List<Path> OrderedPaths { get; } = new List<Path>();
    }
}
