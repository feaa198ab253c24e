/*
 * Reads and writes one attribute value, only under the invariant culture, on the entity's item
 * with any EntityProxy unwrapped to its origin entity. When that entity has no value, GetValue
 * takes the diagram of the item's first structure-building, non-interface shape (unwrapping a
 * DiagramProxy), reads the same attribute there and copies any found value back onto the entity.
 * SetValue validates and unwraps in the same way, so writes land on the same origin entity that
 * GetValue reads. IsEmpty runs GetValue, so it can trigger that write-back too.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Represents a value provider that retrieves the corresponding group of the permission.
	/// </summary>
	public class PermissionGroups : IAttributeValueProvider
	{
		/// <inheritdoc />
		/// <returns>true if the entity exists and the culture is the invariant culture; otherwise false.</returns>
		public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
		{
			// LCIDs are compared rather than culture objects, so any culture reporting the
			// invariant LCID passes; a null culture fails here with a NullReferenceException
			// instead of the ParameterException GetValue raises.
			return entity != null && culture.LCID == System.Globalization.CultureInfo.InvariantCulture.LCID;
		}

		/// <summary>
		/// Gets value.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="culture">The culture.</param>
		/// <param name="type">The type.</param>
		/// <returns>The value.</returns>
		public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
		{
			if (entity == null)
			{
				throw new ParameterException("entity", "GetValue");
			}

			if (culture == null)
			{
				throw new ParameterException("culture", "GetValue");
			}

			// Any other culture is an error, not a null result, so callers must ask for the
			// invariant culture.
			if (culture.LCID != System.Globalization.CultureInfo.InvariantCulture.LCID)
			{
				throw new ParameterException("LCID", System.Globalization.CultureInfo.InvariantCulture.LCID, System.Globalization.CultureInfo.InvariantCulture.LCID, "GetValue");
			}

			if (string.IsNullOrWhiteSpace(type))
			{
				throw new ParameterException("type", "GetValue");
			}

			// The item is resolved first and the proxy unwrapped second; attributeEntity may be
			// the origin while entity stays the proxy used below.
			entity = entity.GetItemOfEntity();
			var attributeEntity = entity is EntityProxy entityProxy ? entityProxy.OriginEntity : entity;
			if (attributeEntity == null)
			{
				return null;
			}

			var value = attributeEntity.GetAttributeValue(type, culture);

			// look up the associated group/VES in case the required AVT does not exist in the current context
			if (value == null)
			{
				IDiagram associatedGroup = null;
				// The IItem test uses the resolved entity, not the unwrapped attributeEntity, so
				// shapes are taken from the proxy when there is one.
				if (entity is IItem item)
				{
					// Only the first qualifying shape in GetShapes order is used; if several
					// diagrams qualify, the others are never consulted.
					associatedGroup = item.GetShapes()
						.Where(x => x.IsStructureBuilding() && !x.IsInterfaceShape())
						.Select(s => s.Diagram is DiagramProxy sp ? sp.OriginDiagram : s.Diagram)
						.FirstOrDefault();
				}

				value = associatedGroup != null ? associatedGroup.GetAttributeValue(type, culture) : null;
				if (value != null)
				{
					// Storing the found value on the origin entity lets later reads return it
					// directly without the diagram lookup; the storables returned by
					// SetAttributeValue are discarded.
					attributeEntity.SetAttributeValue(type, culture, value);
				}
			}

			return value;
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
		{
			if (!context.Method.TryGetAttributeType(type, out IAttributeType attributeType))
			{
				return GetValue(context, entity, culture, type) == null;
			}

			return attributeType.IsEmpty(GetValue(context, entity, culture, type));
		}

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type, object value)
		{
			if (entity == null)
			{
				throw new ParameterException("entity", "SetValue");
			}

			if (culture == null)
			{
				throw new ParameterException("culture", "SetValue");
			}

			if (culture.LCID != System.Globalization.CultureInfo.InvariantCulture.LCID)
			{
				throw new ParameterException("LCID", System.Globalization.CultureInfo.InvariantCulture.LCID, System.Globalization.CultureInfo.InvariantCulture.LCID, "SetValue");
			}

			if (string.IsNullOrWhiteSpace(type))
			{
				throw new ParameterException("type", "SetValue");
			}

			entity = entity.GetItemOfEntity();
			if (entity is EntityProxy entityProxy)
			{
				entity = entityProxy.OriginEntity;
			}

			// An item that unwraps to nothing stores nothing and reports no changed storables.
			if (entity == null)
			{
				return System.Linq.Enumerable.Empty<IStorable>();
			}

			return entity.SetAttributeValue(type, culture, value);
		}
	}
}
