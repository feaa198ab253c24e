using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a localized default value generator for an attribute of an item.
	/// </summary>
	public class LocalizedDefaultValueGenerator : DefaultValueGenerator
	{
		/// <summary>
		/// Gets or sets the LCID that will be used if there is no value for the
		/// locale of the current user.
		/// </summary>
		/// <value>The LCID used for fallback.</value>
		[XmlAttribute]
		public int FallbackLcid
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the value matching the locale of the current user. If no such value exists,
		/// the value with the matching <see cref="FallbackLcid"/> will be used.
		/// </summary>
		/// <value>The localized value.</value>
		[XmlIgnore]
		public override string Value => GetValue(CultureInfo.CurrentUICulture.LCID);

		/// <summary>
		/// Gets or sets the localized values.
		/// </summary>
		/// <value>The localized values.</value>
		[XmlElement("LocalizedValue")]
		public LocalizedValue[] Values
		{
			get;
			set;
		}

		internal string GetValue(int lcid)
		{
			// The first entry with a matching LCID wins; later duplicates are ignored.
			LocalizedValue value = Values?.FirstOrDefault(v => v.Lcid == lcid);
			// Falls back only once, and only when the requested LCID differs from the fallback.
			// Null Values or no match on either LCID returns null.
			if(value == null && lcid != FallbackLcid)
			{
				value = Values?.FirstOrDefault(v => v.Lcid == FallbackLcid);
			}

			return value?.Value;
		}
	}
}
