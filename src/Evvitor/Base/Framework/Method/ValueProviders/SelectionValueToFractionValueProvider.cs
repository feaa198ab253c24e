namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Attribute value provider which maps a selection value to its fraction of all selectable values.
	/// </summary>
	public class SelectionValueToFractionValueProvider : IAttributeValueProvider
	{
		private readonly string _sourceAttributeType;

		/// <summary>
		/// Initializes a new instance of the <see cref="SelectionValueToFractionValueProvider"/> class.
		/// </summary>
		/// <param name="settings">The settings which are used by this instance.</param>
		/// <exception cref="InvalidOperationException"><c>The source attribute type is missing. EmptyAttributeMessageValueProvider</c>.</exception>
		public SelectionValueToFractionValueProvider(AttributeValueProviderDefinition settings)
		{
			if (!settings.TryGetValue("SourceAttributeType", out var value))
			{
				throw new InvalidOperationException("The source attribute type is missing. EmptyAttributeMessageValueProvider");
			}

			_sourceAttributeType = value.Value;
		}

		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var attributeType = context.Method.GetAttributeType(this._sourceAttributeType);
			// The order of the selectable values sets each value's rank.
			var selectableValues = attributeType.AllSelectableValues.Select(x => x.Key).ToList();

			var selectionValue = entity.GetAttributeValue<string>(this._sourceAttributeType);
			var fraction = GetPercentage(selectionValue, selectableValues);

			// Rounded to two places, so the second of three values gives 0.67.
			return System.Math.Round(fraction, 2);
		}

		private static float GetPercentage(string value, List<string> values)
		{
			// A value not in the list, including null, maps to 0; the last value always maps to 1.
			var index = values.IndexOf(value);
			// Rank is one-based: with four values the first gives 0.25 and the third 0.75.
			return index == -1 ? 0f : (float)(index + 1) / values.Count;
		}

		/// <inheritdoc/>
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Only an unset source value is empty; a value outside the selectable list still gives
			// 0 rather than empty.
			return string.IsNullOrEmpty(entity.GetAttributeValue<string>(this._sourceAttributeType));
		}

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
