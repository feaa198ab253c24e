using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Key-value properties of a storage's configuration (IContext.Properties), and the base of
	/// the theme and the user profile mappings. Keys are looked up ignoring case; the first
	/// property of a key wins.
	/// </summary>
	[XmlType(Namespace = "http://schemas.example/configuration/v3")]
	[XmlRoot("PropertyCollection", Namespace = "http://schemas.example/configuration/v3", IsNullable = true)]
	[DotNetFrameworkXmlSerializer(true)]
	public class PropertyCollection
	{
		public PropertyCollection()
		{
			this.Properties = this.OrderedProperties.CreateDictionary(p => p.Key, StringComparer.InvariantCultureIgnoreCase);
		}

		[XmlElement("Property")]
		public SyncableLinkedList<Property> OrderedProperties { get; } = new SyncableLinkedList<Property>();

		[XmlIgnore]
		public ReadOnlyDictionary<string, Property> Properties { get; }

		/// <summary>
		/// The value of a property; null when the key is missing.
		/// </summary>
		[XmlIgnore]
		public string this[string key] => key != null && this.Properties.TryGetValue(key, out var property) ? property.Value : null;

		/// <summary>
		/// The value of a property, or the fallback when the key is missing.
		/// </summary>
		public string GetProperty(string key, string fallback = null)
		{
			return this[key] ?? fallback;
		}

		/// <summary>
		/// The value of a property converted to T with the invariant culture; the default of T when
		/// the key is missing, empty or does not convert.
		/// </summary>
		public virtual T GetValue<T>(string key)
		{
			var value = this[key];
			if (string.IsNullOrWhiteSpace(value))
			{
				return default(T);
			}

			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			try
			{
				return type.IsEnum
					? (T)Enum.Parse(type, value, true)
					: (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				return default(T);
			}
			catch (InvalidCastException)
			{
				return default(T);
			}
			catch (ArgumentException)
			{
				return default(T);
			}
			catch (OverflowException)
			{
				return default(T);
			}
		}

		/// <summary>
		/// One property: a key and its value.
		/// </summary>
		public class Property
		{
			[XmlAttribute("Key")]
			public string Key { get; set; }

			[XmlAttribute("Value")]
			[DefaultValue(null)]
			public string Value { get; set; }
		}
	}
}
