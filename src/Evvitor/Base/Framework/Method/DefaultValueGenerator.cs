using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a generator for a default value for an <see cref="IAttributeType"/>
	/// </summary>
	public class DefaultValueGenerator : ValueGenerator
	{
		/// <summary>
		/// Gets or sets the default value.
		/// </summary>
		/// <value>The default value.</value>
		[XmlAttribute]
		public virtual string Value
		{
			// Virtual so that generators computing their own value can override it; this class
			// only stores the text from the XML.
			get;
			set;
		}
	}
}
