/*
 * Provides a read/write assignee for the feedback action creation dialog proxy. A value stored on
 * the proxy's origin item wins when its is-set marker is true. Otherwise the value is derived from
 * the ATX_AUTHOR of the base entity, unless the proxy's own origin key equals the base entity's.
 * SetValue writes the marker before the value.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Supplies the assignee of a feedback action dialog proxy.
	/// If a value is set on the proxy, that one is used, otherwise the author of the base entity is used.
	/// </summary>
	public class FeedbackActionAssignedToValueProvider : DialogProxyValueProvider
	{
		public override bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (context == null)
			{
				return false;
			}

			if (entity == null)
			{
				return false;
			}

			// Only the feedback action creation dialog entity type is writable. Any other type,
			// and a null context or entity, is read-only.
			if (entity.Type != "OTX_FEEDBACK_ACTION_CREATION_DIALOG_ENTITY")
			{
				return false;
			}

			return true;
		}

		public override object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			CheckProxy(entity, out var proxy, out var baseEntity);
			var publishedAssignedTo = proxy.OriginItem.GetAttributeValue(type, culture);
			// The marker separates an explicitly stored value, including null, from a value that
			// was never set.
			var isSet = proxy.OriginItem.GetAttributeValue<bool>(StorageAttributes.GetIsSetAttribute(this, type, culture));
			if (isSet)
			{
				return publishedAssignedTo;
			}

			// Without a distinct base entity there is no author to fall back to, so the value is
			// null.
			if (entity.OriginKey.Equals(baseEntity.OriginKey))
			{
				return null;
			}

			var originKey = RelatedEntitiesContext.GetOriginKey(baseEntity, "ATX_AUTHOR");
			return RelatedEntitiesContext.ObtainAttributeValue(originKey.YieldThis());
		}

		public override IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			CheckProxy(entity, out var proxy, out var baseEntity);
			var list = new List<IStorable>();
			list.AddRange(proxy.OriginItem.SetAttributeValue(StorageAttributes.GetIsSetAttribute(this, type, culture), true));
			list.AddRange(proxy.OriginItem.SetAttributeValue(type, culture, value));
			return list;
		}
	}
}
