/*
 * Names an email type by Key and SettingKey, both XML attributes. Blank values fall back to
 * "Default" for Key, and to Key for SettingKey.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
	{
	public class EmailType
		{
		private readonly EmailType _default;

		public EmailType()
			{
			// The parameterless constructor leaves Key and SettingKey unset; only this private
			// field gets the default pair.
			this._default = new EmailType("Default", "Default");
			}

		public EmailType(string key, string settingKey)
			{
			Key = string.IsNullOrWhiteSpace(key) ? "Default" : key;
			// Example: ("Welcome", null) gives SettingKey "Welcome", and (" ", "") gives "Default"
			// for both.
			SettingKey = string.IsNullOrWhiteSpace(settingKey) ? Key : settingKey;
			}

		[XmlIgnore]
		public static EmailType Default => new EmailType("Default", "Default");

		[XmlAttribute("Key")]
		public string Key { get; set; }

		[XmlAttribute("SettingKey")]
		public string SettingKey { get; set; }
		}
	}
