/*
 * Names a layout and carries its orientation for JSON output.
 */
using LayoutConfiguration = Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceLayoutInfo
    {
        public GraphicServiceLayoutInfo() 
        {
        }
        public GraphicServiceLayoutInfo(string name, LayoutConfiguration.Orientation orientation) : this()
        {
            Name = name;
            Orientation = orientation;
        }

        public string Name { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum member name instead of its number, so renaming an
        /// Orientation member changes the JSON.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LayoutConfiguration.Orientation Orientation { get; set; }
    }
}
