/*
 * Returns the localized description of the attribute type named by type. It does so only while the
 * entity has the attribute named by the Condition setting; otherwise the value is null and IsEmpty
 * reports true. The provider is read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Can supply names for a const attribute depending on another attributes value
	/// </summary>
	public class ConditionalConstNameValueProvider : IAttributeValueProvider
	{
		private readonly string _condition;

		public ConditionalConstNameValueProvider(SettingsBase settings)
		{
			// The Condition setting is mandatory, and a missing one fails construction.
			if (!settings.TryGetValue("Condition", out var conditionSetting))
			{
				throw new ArgumentException("Missing Condition setting", nameof(settings));
			}

			_condition = conditionSetting.Value;
		}

		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Any attribute present under the condition key enables the description, whatever its
			// value.
			if (entity.GetAttributes(_condition.YieldThis()).IsNotEmpty())
			{
				// The text comes from the method's attribute type for type in the requested
				// culture, not from the entity's own data.
				return MethodHelper.GetAttributeType(context.Method, type)
					.GetLocalizedDescription(context.Storage, culture);
			}

			return null;
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return entity.GetAttributes(_condition.YieldThis()).IsEmpty();
		}

		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
