/*
 * Produces a read-only text value by loading the entity that this entity points to through its
 * origin-key relation, then formatting this entity's own AT_DESC text with that loaded object.
 * GetValue goes from entity to origin key, loaded object and description, and returns null as soon
 * as any of them is missing. IsEmpty calls GetValue, so both follow the same chain, and writing is
 * refused.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Implements a value provider which formats a given attribute and forward the value.
	/// </summary>
	public class DocumentContentTextValueProvider : IAttributeValueProvider
	{
		/// <inheritdoc/>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc/>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (entity == null)
			{
				return null;
			}

			var originKey = RelatedEntitiesContext.GetOriginKey(entity, "application/x-attribute.originkey");
			if (originKey == null)
			{
				return null;
			}

			var businessObject = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, originKey);
			if (businessObject == null)
			{
				return null;
			}

			var attributeValue = StorageUtility.GetAttributeValue<string>(entity, "AT_DESC", culture);
			if (attributeValue == null)
			{
				return null;
			}

			// The template comes from the given entity, but the loaded object formats it; the
			// UTF-16 XML declaration text is then removed so it does not lead the returned string.
			return businessObject.Format(attributeValue, context, culture).Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", string.Empty);
		}

		/// <inheritdoc/>
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Without a known attribute type, empty means GetValue returned null; otherwise the
			// attribute type's own IsEmpty judges the value.
			return !context.Method.TryGetAttributeType(type, out IAttributeType attributeType) ? this.GetValue(context, entity, culture, type) == null : attributeType.IsEmpty(this.GetValue(context, entity, culture, type));
		}

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
