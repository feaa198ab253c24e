using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.WorkshopScanner
{
    public class Shape
    {
        /// <summary>
        /// Shapekey of the shape
        /// </summary>
        [  XmlAttribute("Key")]
        public string Key { get; set; }
        /// <summary>
        /// Minimum outbound connections for the shape
        /// </summary>
        [  XmlAttribute("MinOutbound"), DefaultValue(0)]
        public int MinOutbound { get; set; }
    }
}
