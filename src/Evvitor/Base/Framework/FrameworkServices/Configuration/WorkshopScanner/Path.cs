using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.WorkshopScanner
{
    /// <summary>
    /// An ordered path of shapes
    /// </summary>
    public class Path
    {
        /// <summary>
        /// Ordered shape collection to be followed
        /// </summary>
        [  XmlElement("Shape", Order = 0)]
        public List<ShapeRef> OrderedPathShapes { get; } = new  List<ShapeRef>();
    }
}
