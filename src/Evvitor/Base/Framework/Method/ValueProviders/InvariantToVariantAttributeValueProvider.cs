/*
 * Exposes one culture of an attribute as if it were a separate attribute. Every read and write
 * goes to the attribute named by AttributeKey, in the culture given by the Lcid setting. The
 * culture and type passed in are ignored. Both settings are resolved once at construction from the
 * method's attribute types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	///     Maps an invariant attribute to a variant culture of that attribute. Can be used to get all localized strings in
	///     an administrator.
	/// </summary>
	public class InvariantToVariantAttributeValueProvider : IAttributeValueProvider
	{
		private readonly IAttributeType _attributeType;
		private readonly CultureInfo _culture;

		public InvariantToVariantAttributeValueProvider(IContext context, ProviderSetting<IAttributeValueProvider> settings)
		{
			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}

			if (!settings.TryGetValue("AttributeKey", out var attributeKeySetting))
			{
				throw new ArgumentException("Missing AttributeKey setting", nameof(settings));
			}

			var attributeKey = attributeKeySetting.Value;
			// A blank key, or one the method does not know, leaves _attributeType null instead of
			// failing construction.
			if (!string.IsNullOrWhiteSpace(attributeKey) && context.Method.AttributeTypes.TryGetValue(attributeKey, out var attribute))
			{
				_attributeType = attribute;
			}

			if (!settings.TryGetValue("Lcid", out var lcidSetting))
			{
				throw new ArgumentException("Missing Lcid setting", nameof(settings));
			}

			// The setting is read as an integer LCID; for example, 1031 selects de-DE through
			// GetCultureInfo.
			var lcid = lcidSetting.ValueToInt();
			_culture = CultureInfo.GetCultureInfo(lcid);
		}

		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Writability is whatever boolean GetAttributeValue reports through its out parameter
			// for the configured key and culture.
			entity.GetAttributeValue(_attributeType.Key, _culture, out bool value);
			return value;
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return entity.GetAttributeValue(_attributeType.Key, _culture);
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Only a null value counts as empty, so an empty string does not.
			return GetValue(context, entity, culture, type) == null;
		}

		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			return entity.SetAttributeValue(_attributeType.Key, _culture, value);
		}
	}
}
