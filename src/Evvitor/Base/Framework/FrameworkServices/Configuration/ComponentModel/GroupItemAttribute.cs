using System;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ComponentModel
{
    /// <summary>
    /// ConfigurationTagAttribute attaches configuration element to components.
    /// </summary>
    /// <remarks>
    /// Configuration element defines to which configuration tag the component is attached.
    /// </remarks>
    [NonSerializable]
    public class GroupItemAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupItemAttribute"/> class.
        /// </summary>
        /// <param name="item">The group item element to associate with a type.</param>
        public GroupItemAttribute(GroupItem item)
        {
            // Links the decorated type to its group item configuration element.
            Item = item;
        }

        /// <summary>
        /// The configuration element of the configuration.
        /// </summary>
        public GroupItem Item { get; private set; }
    }
}
