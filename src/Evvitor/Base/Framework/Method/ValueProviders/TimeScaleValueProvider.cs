/*
 * Maps a pair of attribute values read from the entity to an integer scale through mappings
 * configured as settings. Each setting whose name starts with "AVT" is read as "primary:secondary"
 * with an integer value; the Default setting (10 when absent, never below 1) is used when no
 * mapping applies. GetValue always yields an int, so IsEmpty is always false.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Returns a scale value for an assessment based on the mapping of two attribute values.
	/// </summary>
	internal class TimeScaleValueProvider : IAttributeValueProvider
	{
		private readonly int _default;
		private readonly string _primaryAttribute;
		private readonly string _secondaryAttribute;
		/// <summary>
		/// Each entry is (primary value, (secondary value, scale)).
		/// </summary>
		private readonly List<Tuple<string, Tuple<string, int>>> _valueMappings;

		public TimeScaleValueProvider(SettingsBase settings)
		{
			if (settings != null)
			{
				_primaryAttribute = settings.TryGetValue("PrimaryAttribute", out KeyValueSetting primaryAttribute) ? primaryAttribute.Value : null;
				_secondaryAttribute = settings.TryGetValue("SecondaryAttribute", out KeyValueSetting secondaryAttribute) ? secondaryAttribute.Value : null;
				_default = settings.TryGetValue("Default", out KeyValueSetting defaultAttribute) ? defaultAttribute.ValueToInt() : 10;
				// A configured Default of 0 or less is raised to 1.
				_default = Math.Max(_default, 1);

				_valueMappings = new List<Tuple<string, Tuple<string, int>>>();
				foreach (var setting in settings.Settings.Where(x => x.Name.StartsWith("AVT", StringComparison.Ordinal)))
				{
					// Example: a setting named "AVT_A:AVT_B" with value 5 adds ("AVT_A", ("AVT_B",
					// 5)); the "AVT" prefix stays part of the value, and a name without a colon
					// throws IndexOutOfRangeException.
					_valueMappings.Add(new Tuple<string, Tuple<string, int>>(setting.Name.Split(':')[0], new Tuple<string, int>(setting.Name.Split(':')[1], setting.ValueToInt())));
				}
			}
		}

		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		public int GetScale(string primaryValue, string secondaryValue)
		{
			// The primary value must appear as the first part of some mapping and the secondary as
			// the second part of some mapping, not necessarily the same one.
			if (string.IsNullOrEmpty(primaryValue) || !_valueMappings.Any(x => x.Item1.Equals(primaryValue)))
			{
				return _default;
			}

			if (string.IsNullOrEmpty(secondaryValue) || !_valueMappings.Any(x => x.Item2.Item1.Equals(secondaryValue)))
			{
				return _default;
			}

			// Equal values give 1 before any pair lookup, once each appears in some mapping.
			if (primaryValue.Equals(secondaryValue))
			{
				return 1;
			}

			int? result = null;
			// The loop does not stop at a match, so when the same pair is configured twice the
			// last entry wins; a pair whose parts appear only in different mappings falls back to
			// the default.
			foreach (var mapping in _valueMappings)
			{
				if (mapping.Item1.Equals(primaryValue))
				{
					if (mapping.Item2.Item1.Equals(secondaryValue))
					{
						result = mapping.Item2.Item2;
					}
				}
			}

			return result ?? _default;
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return GetScale(entity.GetAttributeValue<string>(_primaryAttribute, culture), entity.GetAttributeValue<string>(_secondaryAttribute, culture));
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
