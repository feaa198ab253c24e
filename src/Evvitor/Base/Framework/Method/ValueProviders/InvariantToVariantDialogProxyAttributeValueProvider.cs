/*
 * Dialog-proxy counterpart of the invariant-to-variant mapping. Each call is forwarded to
 * DialogProxyValueProvider, with the configured attribute key and culture replacing the ones
 * passed in. Both settings are optional: a missing or unknown key falls back to the caller's type,
 * and a missing Lcid falls back to the caller's culture. SetValue writes directly to the proxy's
 * origin item and sets the is-set marker first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	///     Maps an invariant attribute to a variant culture of that attribute. The value provider is specific to dialog
	///     proxies.
	/// </summary>
	public class InvariantToVariantDialogProxyAttributeValueProvider : DialogProxyValueProvider
	{
		private readonly IAttributeType _attributeType;
		private readonly CultureInfo _culture;

		public InvariantToVariantDialogProxyAttributeValueProvider(IContext context, ProviderSetting<IAttributeValueProvider> settings)
		{
			if (context == null)
			{
				throw new ArgumentNullException(nameof(context));
			}

			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}

			// A missing setting, a blank key or a key the method does not know leaves
			// _attributeType null, and each call then uses the caller's type.
			var attributeKey = settings.TryGetValue("AttributeKey", out var attributeKeySetting) ? attributeKeySetting.Value : null;
			if (!string.IsNullOrWhiteSpace(attributeKey) && context.Method.AttributeTypes.TryGetValue(attributeKey, out var attribute))
			{
				_attributeType = attribute;
			}

			// Null here means each call uses the culture it was given.
			_culture = settings.TryGetValue("Lcid", out var lcidSetting) ? CultureInfo.GetCultureInfo(lcidSetting.ValueToInt()) : null;
		}

		public override bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return base.CanWrite(context, entity, _culture ?? culture, _attributeType?.Key ?? type);
		}

		public override object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return base.GetValue(context, entity, _culture ?? culture, _attributeType?.Key ?? type);
		}

		public override bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return base.IsEmpty(context, entity, _culture ?? culture, _attributeType?.Key ?? type);
		}

		public override IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			CheckProxy(entity, out var proxy, out _);
			var list = new List<IStorable>();
			// The marker and the value use the same substituted type and culture. The marker is
			// written first, and the storables from both writes are returned together.
			list.AddRange(proxy.OriginItem.SetAttributeValue(StorageAttributes.GetIsSetAttribute(this, _attributeType?.Key ?? type, _culture ?? culture), true));
			list.AddRange(proxy.OriginItem.SetAttributeValue(_attributeType?.Key ?? type, _culture ?? culture, value));
			return list;
		}
	}
}
