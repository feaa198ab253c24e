/*
 * Reports as a bool whether the entity has more than one version container in the release
 * behaviour; the flag is read-only and never counts as empty.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;

	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Provides a boolean representation if the entity is a derivation or a variant otherwise.
	/// </summary>
	public class HasVariantsValueProvider : IAttributeValueProvider
	{
		/// <inheritdoc/>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc/>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (context == null)
			{
				// A missing context or entity yields false rather than null, so the result is
				// always a bool.
				return false;
			}

			if (entity == null)
			{
				return false;
			}

			// One container means no variants; two or more give true.
			return context.Behaviours.ReleaseBehaviour.GetVersionContainers(entity).Count() > 1;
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
