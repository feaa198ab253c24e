/*
 * A TypeRef with an optional ShortKey XML attribute, which SearchConfig uses as an alternate
 * lookup key, falling back to Key.
 */
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Search
{
    public class IndexAttribute : TypeRef
    {
        #region Properties

        [XmlAttribute("ShortKey")]
        public string ShortKey { get; set; }

        #endregion Properties
    }
}
