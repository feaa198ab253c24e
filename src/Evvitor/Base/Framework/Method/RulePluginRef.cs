using Evvitor.Base.Framework.Configuration;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Reference to an <see cref="IAttributeComparerPlugin"/>
	/// </summary>
	public class RulePluginRef
	{
		/// <summary>
		/// Gets or sets the type name for the value.
		/// </summary>
		/// <value>The type name for the value.</value>
		/// <remarks>
		/// The type name is one of the actual standard data types on BusinessObject level like String, Integer and so on.
		/// </remarks>
		[XmlAttribute("DataType")]
		public string DataType { get; set; }

		/// <summary>
		/// Gets or sets the instance of the plugin, once it has been created.
		/// </summary>
		/// <value>The plugin instance.</value>
		/// <remarks>This property is completed when the <see cref="TypeRef"/> is being initialized.</remarks>
		[XmlIgnore]
		public IAttributeComparerPlugin PluginInstance
		{
			// Not read from XML; stays null until something assigns it after loading.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the value as a <see cref="DataType"/>.
		/// </summary>
		/// <value>The ref value as <see cref="DataType"/>.</value>
		/// <remarks>This is In Effect implicit cast of <see cref="Value"/> from string to <see cref="DataType"/>.</remarks>
		[XmlIgnore]
		public object RefValueAsDataType
		{
			// Not read from XML; stays null until the Value string is converted to DataType
			// elsewhere.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the name of the rule plugin.
		/// </summary>
		/// <value>The name of the rule plugin.</value>
		[XmlAttribute("RulePlugin")]
		public string RulePlugin
		{
			// Names the plugin to resolve; only DataType, RulePlugin and Value come from the XML
			// attributes.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the value to which an <see cref="Model.Symbols.ISymbol"/> refers.
		/// </summary>
		/// <value>The value to which an <see cref="Model.Symbols.ISymbol"/> refers.</value>
		/// <remarks>This value matches a BusinessObject attribute.</remarks>
		[XmlAttribute("Value")]
		public string Value
		{
			get;
			set;
		}
	}
}
