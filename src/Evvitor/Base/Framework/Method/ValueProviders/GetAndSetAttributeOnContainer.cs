/*
 * Reads and writes an attribute on the container element of a release-cycle entity instead of on
 * the entity itself, with the attribute named by the type argument. GetValue and SetValue share
 * the same guard chain: a missing entity, release behaviour or element type, or an element type
 * without a container type, ends the call early with null or an empty sequence. IsEmpty judges the
 * read value through the method's attribute type when one is found.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Represents how to get and set attributes on the container.
	/// </summary>
	public class GetAndSetAttributeOnContainer : IAttributeValueProvider
	{
		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return true;
		}

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Null-conditional access lets a null context or missing behaviours fall through to
			// the null result instead of throwing.
			var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
			if (entity == null || releaseBehaviour == null)
			{
				return null;
			}

			var elementType = releaseBehaviour.GetReleaseCycleElementType(entity);
			if (elementType == null)
			{
				return null;
			}

			if (!elementType.HasElementContainerType)
			{
				return null;
			}

			var containerItem = releaseBehaviour.GetElementContainer(entity);
			return containerItem?.GetAttributeValue(type, culture);
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Without a matching attribute type only a null value counts as empty; otherwise
			// AttributeUtility applies that type's own emptiness rule.
			if (!MethodHelper.TryGetAttributeType(context.Method, type, out IAttributeType attributeType))
			{
				return this.GetValue(context, entity, culture, type) == null;
			}

			return AttributeUtility.IsEmpty(attributeType, this.GetValue(context, entity, culture, type));
		}

		/// <inheritdoc/>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
			if (entity == null || releaseBehaviour == null)
			{
				return Enumerable.Empty<IStorable>();
			}

			var elementType = releaseBehaviour.GetReleaseCycleElementType(entity);
			if (elementType == null)
			{
				return Enumerable.Empty<IStorable>();
			}

			if (!elementType.HasElementContainerType)
			{
				return Enumerable.Empty<IStorable>();
			}

			var containerItem = releaseBehaviour.GetElementContainer(entity);
			var result = containerItem?.SetAttributeValue(type, culture, value);
			// A missing container and a null result from SetAttributeValue both give an empty
			// sequence, so callers never receive null here.
			return (result ?? Enumerable.Empty<IStorable>());
		}
	}
}
