using Evvitor.Base.Framework.Configuration;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a Symbol as it is described in the meta model.
	/// </summary>
	public class SymbolRef : TypeRef
	{
        /// <summary>
        /// Gets or sets the rule plugins.
        /// </summary>
        /// <value>The rule plugins.</value>
        [XmlElement(ElementName = "RulePlugin")]
        public RulePluginRef[] RulePlugins
        {
            get;
            set;
        }
    }
}
