/*
 * Supplies the report culture as a numeric LCID. It uses the current data culture when that
 * culture is one of the context's reporting cultures, otherwise the context's default data
 * culture. The entity and culture arguments are not used, and the value is never empty and cannot
 * be written.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Evvitor.Base.Framework.FrameworkServices;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Attribute value provider for the report culture.
	/// </summary>
	public class ReportCulture : IAttributeValueProvider
	{
		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var currentDataCulture = ExternalServices.GetDataCulture();
			// For example, a current data culture missing from the reporting list yields the
			// default data culture's LCID.
			return currentDataCulture.In(context.ReportingCultures) ? currentDataCulture.LCID : context.DefaultDataCulture.LCID;
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
