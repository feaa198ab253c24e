/*
 * Builds a hint text for an entity from attribute values on the diagram of its first
 * structure-building shape. The display values of the primary and secondary attributes and the raw
 * invariant value of the time scale attribute fill the {0}, {1} and {2} placeholders of the
 * requested attribute type's localized description. When either display value is empty or the
 * attribute type is unknown, the localized string keyed by the type's TextKey plus ".Alternative"
 * is returned instead. The provider is read-only.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Returns a string for a assessment based on a diagram specific setting.
	/// </summary>
	internal class TimeScaleHintProvider : IAttributeValueProvider
	{
		private readonly string _primaryTimeScaleAttribute;
		private readonly string _secondaryTimeScaleAttribute;
		private readonly string _timeScaleAttribute;

		/// <summary>
		/// Settings is used without a null check; each missing key leaves its field null, and
		/// GetValue then returns null.
		/// </summary>
		public TimeScaleHintProvider(SettingsBase settings)
		{
			_primaryTimeScaleAttribute = settings.TryGetValue("PrimaryTimeScaleAttribute", out KeyValueSetting primaryTimeScaleAttribute) ? primaryTimeScaleAttribute.Value : null;
			_secondaryTimeScaleAttribute = settings.TryGetValue("SecondaryTimeScaleAttribute", out KeyValueSetting secondaryTimeScaleAttribute) ? secondaryTimeScaleAttribute.Value : null;
			_timeScaleAttribute = settings.TryGetValue("TimeScaleValueAttribute", out KeyValueSetting timeScaleValueAttribute) ? timeScaleValueAttribute.Value : null;
		}

		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (string.IsNullOrEmpty(_primaryTimeScaleAttribute) || string.IsNullOrEmpty(_secondaryTimeScaleAttribute) || string.IsNullOrEmpty(_timeScaleAttribute))
			{
				return null;
			}

			// Shapes are searched in the order GetShapesOfEntity yields them, and only the first
			// structure-building one supplies the diagram.
			var diagram = entity.GetShapesOfEntity().FirstOrDefault(x => x.IsStructureBuilding())?.Diagram;
			if (diagram == null)
			{
				return null;
			}

			// The placeholders get display values in the requested culture, while the scale value
			// below is read as stored under the invariant culture.
			var primaryValue = diagram.GetAttributeValueForDisplay(_primaryTimeScaleAttribute, culture, null, false, int.MaxValue);
			var secondaryValue = diagram.GetAttributeValueForDisplay(_secondaryTimeScaleAttribute, culture, null, false, int.MaxValue);
			var value = diagram.GetAttributeValue(_timeScaleAttribute, CultureInfo.InvariantCulture);

			var attribute = context.Method.GetAttributeType(type);
			if (string.IsNullOrEmpty(primaryValue) || string.IsNullOrEmpty(secondaryValue) || attribute == null)
			{
				// Example: for an attribute with TextKey "X" the string looked up is
				// "X.Alternative".
				return context.GetStrings(culture).Localize((attribute?.TextKey) + ".Alternative");
			}

			var attributeDescriptionString = attribute?.GetLocalizedDescription(context.Storage, culture);
			if (attributeDescriptionString == null)
			{
				attributeDescriptionString = string.Empty;
			}

			// Example: description "{0} to {1}: {2}" with display values "A" and "B" and value 3
			// gives "A to B: 3"; a description using an index above 2 makes string.Format throw a
			// FormatException.
			return string.Format(attributeDescriptionString, primaryValue, secondaryValue, value);
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (!context.Method.TryGetAttributeType(type, out IAttributeType attributeType))
			{
				return GetValue(context, entity, culture, type) == null;
			}

			return attributeType.IsEmpty(GetValue(context, entity, culture, type));
		}

		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
