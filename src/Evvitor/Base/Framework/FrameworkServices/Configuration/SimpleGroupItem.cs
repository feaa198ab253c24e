using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Group item stub. Can hold sub items.
    /// </summary>
    public class SimpleGroupItem : GroupItem
    {
        /// <summary>Gets the key under with the DefaultText is stored in resource base API.</summary>
        /// <value>Key of the default text.</value>
        public override string DefaultTextKey { get { return string.Format("Views.Item.{0}", Key); } }

        /// <summary>
        /// Gets or sets a value indicating if the menu item icon is shown with the type color. Default is false.
        /// </summary>
        /// <value>true or false.</value>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool ShowTypeColor { get; set; }
    }
}
