namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Provides a value if an attribute value of the principle entity is equal to the configured value.
	/// </summary>
	public class IfValueIsAttributeValueProvider : IAttributeValueProvider
	{
		private readonly string _attributeIsNotTextKey;
		private readonly string _attributeIsTextKey;
		private readonly string _attributeKey;
		private readonly string _attributeValue;

		/// <summary>
		/// Initializes a new instance of the <see cref="IfValueIsAttributeValueProvider" /> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		/// <exception cref="InvalidOperationException">
		/// The attribute key setting is missing. IfValueIsAttributeValueProvider
		/// or
		/// The attribute value setting is missing. IfValueIsAttributeValueProvider
		/// </exception>
		public IfValueIsAttributeValueProvider(AttributeValueProviderDefinition settings)
		{
			// With null settings every field stays null; GetValue then compares against a null
			// value and returns null.
			if (settings != null)
			{
				if (!settings.TryGetValue("AttributeKey", out var value))
				{
					throw new InvalidOperationException("The attribute key setting is missing. IfValueIsAttributeValueProvider");
				}

				// The key and value are required; the two text keys below are optional and may
				// stay null.
				_attributeKey = value.Value;

				if (!settings.TryGetValue("AttributeValue", out value))
				{
					throw new InvalidOperationException("The attribute value setting is missing. IfValueIsAttributeValueProvider");
				}

				_attributeValue = value.Value;

				_attributeIsTextKey = settings.TryGetValue("AttributeIsTextKey", out value) ? value.Value : null;
				_attributeIsNotTextKey = settings.TryGetValue("AttributeIsNotTextKey", out value) ? value.Value : null;
			}
		}

		/// <inheritdoc/>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc/>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			IAttribute attribute = entity.GetAttribute(_attributeKey, culture);
			// The attribute value is formatted into a string, so a missing attribute compares as
			// an empty string; the match ignores case, so "Yes" equals "yes".
			if (!StringComparer.OrdinalIgnoreCase.Equals(_attributeValue, $"{attribute?.Value}"))
			{
				// When the matching text key is not configured, null is returned rather than the
				// other branch's text.
				return _attributeIsNotTextKey?.AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, CultureVariant.Standard, _attributeIsNotTextKey);
			}

			return _attributeIsTextKey?.AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, CultureVariant.Standard, _attributeIsTextKey);
		}

		/// <inheritdoc/>
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc/>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
