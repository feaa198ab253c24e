/*
 * Reads and writes the ATX_BASE_URL attribute. When the entity is an EntityProxy, both reads and
 * writes go to its origin entity. Writing is allowed, and reading yields a value, only once the
 * entity's ATX_STORAGE_CREATED flag is set in the given culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	internal class EditBaseUrlValueProvider : IAttributeValueProvider
	{
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return entity.GetAttributeValue<bool>("ATX_STORAGE_CREATED", culture);
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var isCreated = entity.GetAttributeValue<bool>("ATX_STORAGE_CREATED", culture);
			if (!isCreated)
			{
				return null;
			}
			// Any other attribute type throws. The check runs only after the created flag, so an
			// entity that is not yet created returns null for any type.
			if (type != "ATX_BASE_URL")
			{
				throw new InvalidOperationException();
			}
			if (entity is EntityProxy proxy)
			{
				return proxy.OriginEntity.GetAttributeValue<string>(type, culture);
			}

			return entity.GetAttributeValue<string>(type, culture);
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
			{
				// Uses the attribute type's own emptiness rule when the method defines the type.
				// Otherwise only a default (null) value counts as empty.
				return attributeType.IsEmpty(GetValue(context, entity, culture, type));
			}

			return GetValue(context, entity, culture, type) == default;
		}

		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			// Null, non-string and empty values produce no storables, and this happens before the
			// type check.
			if (!(value is string url) || string.IsNullOrEmpty(url))
			{
				return Enumerable.Empty<IStorable>();
			}
			if (type != "ATX_BASE_URL")
			{
				throw new InvalidOperationException();
			}
			if (entity is EntityProxy proxy)
			{
				return proxy.OriginEntity.SetAttributeValue(type, culture, value);
			}

			return entity.SetAttributeValue(type, culture, value);
		}
	}
}
