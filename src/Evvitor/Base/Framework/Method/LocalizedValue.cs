using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a localized value for an item.
	/// </summary>
	public class LocalizedValue
	{
		/// <summary>
		/// Gets or sets the LCID of the user language, that this attribute is made for.
		/// </summary>
		/// <value>The LCID.</value>
		[XmlAttribute]
		public virtual int Lcid
		{
			// Virtual so derived types can change how the LCID and the text are supplied.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the value for the specified culture.
		/// </summary>
		/// <value>The localized value.</value>
		[XmlAttribute]
		public virtual string Value
		{
			get;
			set;
		}
	}
}
