/*
 * Exposes the ATX_PERMITTED_EVERYWHERE_UNTIL timestamp as a calendar date and writes new values
 * back. All three members work on the origin entity behind an EntityProxy, so for a plain entity
 * the value reads as null and empty, and a write changes nothing.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Attribute value provider for <c>ATX_PERMITTED_EVERYWHERE_UNTIL</c>.
	/// </summary>
	public class PermittedEverywhereUntilValueProvider : IAttributeValueProvider
	{
		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return true;
		}

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var entityProxy = entity as EntityProxy;
			var date = entityProxy?.OriginEntity?.GetAttributeValue<DateTime>("ATX_PERMITTED_EVERYWHERE_UNTIL", CultureInfo.InvariantCulture);

			// An unset value and the default DateTime both count as no date; IsEmpty applies the
			// same test.
			if (date == null || date == default(DateTime))
			{
				return null;
			}

			// The stored value is converted into the storage's time zone before the time of day is
			// cut off, so the returned date is the one in that zone.
			return TimeZoneInfo.ConvertTime(StorageUtility.ToDate(null, date), context.Storage.TimeZone).Date;
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var entityProxy = entity as EntityProxy;
			var date = entityProxy?.OriginEntity?.GetAttributeValue<DateTime>("ATX_PERMITTED_EVERYWHERE_UNTIL", CultureInfo.InvariantCulture);
			return date == null || date == default(DateTime);
		}

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			if (entity == null)
			{
				return System.Linq.Enumerable.Empty<IStorable>();
			}

			var attributeType = context.Method.GetAttributeType("ATX_PERMITTED_EVERYWHERE_UNTIL");
			// The incoming value is converted as a timestamp for this attribute type before it is
			// written.
			var storageValue = AttributeProxy.ConvertToStorageValue(AttributeDataType.Timestamp, attributeType, culture, context.Storage, value, null, entity);
			var setAttributeValue = (entity as EntityProxy)?.OriginEntity?.SetAttributeValue("ATX_PERMITTED_EVERYWHERE_UNTIL", culture, storageValue);
			return setAttributeValue ?? System.Linq.Enumerable.Empty<IStorable>();
		}
	}
}
