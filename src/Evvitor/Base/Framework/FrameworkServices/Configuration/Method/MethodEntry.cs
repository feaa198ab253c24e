/*
 * Base for configuration entries that are identified by the XML Key attribute. TextKey uses the
 * configured text key when one is set and the subclass's DefaultTextKey otherwise.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	public abstract class MethodEntry : IMethodEntry
	{
		public abstract string DefaultTextKey
		{
			get;
		}

		[XmlAttribute("TextKey")]
		[DefaultValue(null)]
		public string ConfiguredTextKey
		{
			get;
			set;
		}

		/// <summary>
		/// Key only mirrors Name, and Name is what the XML attribute called Key fills.
		/// </summary>
		public string Key
		{
			get
			{
				return Name;
			}
		}

		[XmlAttribute("Key")]
		public string Name
		{
			get;
			set;
		}

		[XmlAttribute("RequiredLicense")]
		[DefaultValue(null)]
		public string RequiredLicense
		{
			get;
			set;
		}

		[XmlAttribute("SortOrder")]
		[DefaultValue(0)]
		public int SortOrder
		{
			get;
			set;
		}

		/// <summary>
		/// Only null falls back to DefaultTextKey, so a configured empty string still wins.
		/// </summary>
		public string TextKey
		{
			get
			{
				return ConfiguredTextKey ?? DefaultTextKey;
			}
		}
	}
}
