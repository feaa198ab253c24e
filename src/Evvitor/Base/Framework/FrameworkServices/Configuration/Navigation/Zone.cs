using System.Xml.Serialization;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    /// <summary>
    ///     Defines a navigation zone
    /// </summary>
    public class Zone : Item
    {
        /// <summary>
        ///     Gets or sets the container type where the zone items are rendered in.
        /// </summary>
        [XmlAttribute]
        public int Container { get; set; }

        /// <summary>
        ///     Gets or sets the type.
        /// </summary>
        [XmlIgnore]
        public override MenuItemType Type
        {
            // A zone always reports Zone as its type; the setter ignores values so that
            // deserialization or assignment can't change it.
            get => MenuItemType.Zone;
            set
            {
                // Do nothing.
            }
        }
    }
}
