/*
 * Reads a string attribute from an entity and lets subclasses transform it through TryUpdateValue.
 * The result is returned UTF-8 encoded, Brotli-compressed and Base64-encoded, and the provider is
 * read-only. The attribute key comes from the AttributeKey setting at construction. GetValue and
 * IsEmpty share one lookup in TryGetAttributeValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Brotli;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Compress any string type value to Brotli.
	/// This value provider is read-only
	/// </summary>
	public class BrotliCompressionAttributeValueProvider : IAttributeValueProvider
	{
		/// <summary>
		/// Key of the source attribute. It is looked up in the method's attribute types and,
		/// failing that, in the built-in application mappings.
		/// </summary>
		private readonly string _attributeKey;

		public BrotliCompressionAttributeValueProvider(SettingsBase settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}

			if (!settings.TryGetValue("AttributeKey", out var attributeKeySetting))
			{
				throw new ArgumentException("Missing AttributeKey setting", nameof(settings));
			}

			_attributeKey = attributeKeySetting.Value;
		}

		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (!TryGetAttributeValue(context, entity, culture, out string sourceValue))
			{
				// No actual value
				return null;
			}

			// The hook may replace sourceValue. The base version passes it through unchanged and
			// returns true, so only an override can make this branch return null.
			if (!TryUpdateValue(context, entity, culture, sourceValue, out sourceValue))
			{
				// Unsupported entity, not a diagram
				return null;
			}

			byte[] uncompressedBytes = Encoding.UTF8.GetBytes(sourceValue);
			// A three-character ASCII string becomes three UTF-8 bytes, which are compressed with
			// level 5. The compressed bytes are Base64-encoded so that the value stays a string.
			byte[] compressedBytes = uncompressedBytes.CompressToBrotli(5);
			return Convert.ToBase64String(compressedBytes);
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Empty means missing, null or whitespace-only. A value can be non-empty here and
			// GetValue can still return null when TryUpdateValue declines it.
			return !TryGetAttributeValue(context, entity, culture, out _);
		}

		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}

		protected virtual bool TryUpdateValue(IContext context, IEntity entity, CultureInfo culture, string actualValue, out string updatedValue)
		{
			updatedValue = actualValue;
			return true;
		}

		private bool TryGetAttributeValue(IContext context, IEntity entity, CultureInfo culture, out string value)
		{
			value = null;
			if (context == null)
			{
				return false;
			}

			ApplicationAttributeType internalAttributeType = null;
			// The method's own attribute types are tried first, and the built-in mappings are used
			// only when that fails. Failing both lookups gives false.
			if (!context.Method.AttributeTypes.TryGetValue(_attributeKey, out var attributeType) && !StorageAttributes.ApplicationAttributeTypeMappings.TryGetValue(_attributeKey, out internalAttributeType))
			{
				return false;
			}

			attributeType ??= internalAttributeType;

			// Invariant attribute types are always read with the invariant culture, and the
			// requested culture is ignored.
			var variant = attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : culture;
			if (entity is IDiagram diagram)
			{
				value = diagram.GetStringFromFileRelatedAttribute(_attributeKey, variant);
			}
			else
			{
				value = entity.GetAttributeValue<string>(_attributeKey, variant);
			}

			return string.IsNullOrWhiteSpace(value) == false;
		}
	}
}
