/*
 * Reads theme values from a settings entity that storage finds by a fixed origin key, with the
 * collection's own indexer strings as a second source and caller fallbacks last. SetContext must
 * run first. Until then GetValue returns default and the linked-file lookup returns null, so only
 * indexer values and fallbacks are seen. GetProperty turns values into CSS-ready text: settings
 * strings get "!important" appended, and file links become data URIs. GetFile returns bytes from a
 * linked file, from base64 or data-URI text in the indexer, or from the fallback.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	[XmlType(Namespace = "http://schemas.example/configuration/v3")]
	[XmlRoot("Theme", Namespace = "http://schemas.example/configuration/v3", IsNullable = true)]
	[DotNetFrameworkXmlSerializer(true)]
	public class Theme : PropertyCollection
	{
		#region Settings

		/// <summary>
		/// The origin key of the custom theme settings object.
		/// </summary>
		protected const string THEME_SETTINGS_ORIGINKEY = "60BA3402-846C-46E6-93F7-052E1DE85479";

		#endregion

		/// <summary>
		/// These three fields are set only by SetContext; GetValue and the linked-file lookup read
		/// them.
		/// </summary>
		private Framework.Services.ContextService.IContext _context;
		private IEntity _themeSettingsObject;
		private IEntityType _themeSettingsType;

		/// <summary>
		/// The fixed fallback is wrapped in a lambda so that both overloads share one lookup order.
		/// </summary>
		public byte[] GetFile(string propertyKey, byte[] fallback = null)
		{
			return GetFile(propertyKey, () => fallback);
		}

		/// <summary>
		/// The order is: the linked file from the settings entity, then indexer text decoded as
		/// base64, then the fallback. Text that is not valid base64 makes Convert.FromBase64String
		/// throw a FormatException.
		/// </summary>
		public byte[] GetFile(string propertyKey, Func<byte[]> fallback)
		{
			var data = GetFile(propertyKey, out string mimeType);
			if (data != null)
				return data;

			// A property holding a data URI is decoded from the text after "base64,"; without that
			// marker the whole text is decoded.
			var property = this[propertyKey];
			if (property != null)
			{
				var markerIndex = property.IndexOf("base64,");
				// The 7 is the length of "base64,". For "data:image/png;base64,AAAA", only "AAAA"
				// is decoded.
				if (markerIndex >= 0)
					property = property.Substring(markerIndex + 7);
				return Convert.FromBase64String(property);
			}

			if (fallback != null)
				return fallback();

			return null;
		}

		public byte[] GetFile(string propertyKey, out string mimeType)
		{
			// Only the first link is used. If no context is set or no protocol matches its
			// FileProtocolKey, control falls through and mimeType is reset to null.
			var linksValue = GetValue<LinksValue>(propertyKey);
			if (linksValue != null && linksValue.Links.Count() > 0)
			{
				var link = linksValue.Links.First();
				mimeType = link.MimeType;
				if (_context != null && _context.FileProtocols.TryGetProtocol(link.FileProtocolKey, out Framework.Services.IFileProtocol fileProtocol))
				{
					return fileProtocol.GetAsBytes(link.Locator);
				}
			}

			mimeType = null;
			return null;
		}

		public string GetProperty(string propertyKey, string fallback = null)
		{
			return GetProperty(propertyKey, () => fallback);
		}

		public string GetProperty(string propertyKey, Func<string> fallback)
		{
			// A non-blank settings value wins and gets the suffix: "#fff" becomes "#fff
			// !important". Text that already contains "!important" is left as it is.
			var value = GetValue<string>(propertyKey);
			if (string.IsNullOrWhiteSpace(value))
			{
				var data = GetFile(propertyKey, out string mimeType);
				// A linked file becomes a data URI, for example "data:image/png;base64,AAAA".
				// Neither this nor the indexer text gets the "!important" suffix.
				if (data != null)
					value = string.Format("data:{0};base64,{1}", mimeType, Convert.ToBase64String(data));
				else if (this[propertyKey] != null)
					value = this[propertyKey];
			}
			else if (!value.Contains("!important"))
				value = string.Format("{0} !important", value);

			// The fallback runs only when value is still null. A whitespace-only settings value
			// with no file and no indexer entry is returned unchanged.
			if (value == null && fallback != null)
				value = fallback();

			return value;
		}

		public override T GetValue<T>(string propertyKey)
		{
			if (_themeSettingsObject == null || _themeSettingsType == null || string.IsNullOrWhiteSpace(propertyKey))
				return default(T);

			// Dots become underscores behind an "ATT_" prefix: "header.color" maps to
			// "ATT_header_color". That attribute must be declared on the settings type.
			var attributeKey = string.Format("ATT_{0}", propertyKey.Replace('.', '_'));
			if (!_themeSettingsType.AttributeTypes.ContainsKey(attributeKey))
				return default(T);

			return _themeSettingsObject.GetAttributeValue<T>(attributeKey, CultureInfo.InvariantCulture);
		}

		public void SetContext(Framework.Services.ContextService.IContext context)
		{
			_context = context;
			// The null-conditional chain means a null context, or a missing settings entity,
			// clears the entity and the type, which turns GetValue off.
			_themeSettingsObject = _context?.Storage?.LoadByOriginKey<IItem>(THEME_SETTINGS_ORIGINKEY);
			_themeSettingsType = _context?.Method?.FindEntityType(_themeSettingsObject);
		}
	}
}
