/*
 * Produces a warning HTML snippet for an entity whose AT_VALID_UNTIL date lies further out than a
 * configurable number of days from today, and null otherwise. The day count comes from the
 * optional Timespan setting and defaults to 30; the provider is read-only, so writes throw.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Determines if the token is still valid.
	/// </summary>
	public class AutomationTokenValidUntilExceededValueProvider : IAttributeValueProvider
	{
		private readonly double _timespan = 30;

		/// <summary>
		/// Initializes a new instance of the <see cref="AutomationTokenValidUntilExceededValueProvider"/> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public AutomationTokenValidUntilExceededValueProvider(Evvitor.Base.Framework.FrameworkServices.Configuration.ProviderSetting<IAttributeValueProvider> settings)
		{
			if (settings.TryGetValue(@"Timespan", out KeyValueSetting keyValueSetting))
			{
				// When parsing fails, TryParse writes 0 into the field, so an unreadable Timespan
				// gives a zero-day window instead of keeping 30; parsing uses the current culture.
				double.TryParse(keyValueSetting.Value, out this._timespan);
			}
		}

		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
			=> false;

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var validUntil = entity.GetAttributeValue<DateTime>(@"AT_VALID_UNTIL", CultureInfo.InvariantCulture).Date;
			var inTwoWeeks = DateTime.Now.Add(TimeSpan.FromDays(this._timespan)).Date;

			// Both sides are cut to the date, so time of day is ignored: with 30 days, a token
			// valid until today plus 31 days triggers the warning, while one valid until today
			// plus 30 days does not.
			if (validUntil > inTwoWeeks)
			{
				return "<i class=\"fa fa-2x fa-exclamation-triangle\" style=\"color: #ffde00;\"></i>&nbsp;" + string.Format(Resources.Automation_Validation_Security_Message, this._timespan);
			}

			return null;
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
			=> this.GetValue(context, entity, culture, type) == null;

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
