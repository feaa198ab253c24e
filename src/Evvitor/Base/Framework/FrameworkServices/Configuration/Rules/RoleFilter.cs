using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    /// <summary>
    /// Admits one role to the configuration element that lists it. An element without role filters
    /// admits every role (UserUtility.IsValidByRoles). A read-only filter admits the role for
    /// reading only, a creation-disabled one admits it without creating new elements.
    /// </summary>
    public class RoleFilter
    {
        [XmlAttribute("Role")]
        public Role Role { get; set; }

        [XmlAttribute("IsReadOnly")]
        [DefaultValue(false)]
        public bool IsReadOnly { get; set; }

        [XmlAttribute("IsCreationDisabled")]
        [DefaultValue(false)]
        public bool IsCreationDisabled { get; set; }
    }
}
