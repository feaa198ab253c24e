/*
 * Reads an attribute from a diagram that displays the given entity. It takes the first displaying
 * diagram that is not an association diagram and, when a type is configured, has that type. The
 * entity is resolved through ProxyBase.Get first; with no proxy or no matching diagram the value
 * is null, and IsEmpty derives its answer from the same lookup.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Provides the attribute value of a diagram.
	/// </summary>
	public class GetDisplayingDiagramValue : IAttributeValueProvider
	{
		private readonly string _type;

		/// <summary>
		/// Initializes a new instance of the <see cref="GetDisplayingDiagramValue"/> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public GetDisplayingDiagramValue(AttributeValueProviderDefinition settings)
		{
			// A missing Type setting leaves the field null, which lets any remaining diagram
			// match.
			_type = settings.TryGetValue("Type", out var r) ? r.Value : null;
		}

		/// <inheritdoc/>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc/>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var proxy = ProxyBase.Get(context, entity);
			if (proxy == null)
			{
				return null;
			}

			if (!proxy.GetDisplayingDiagrams().ExcludeAssociationDiagrams().TryGetFirst(d => this._type == null || d?.Type == this._type, out var diagram))
			{
				return null;
			}

			// The requested attribute is read from the chosen diagram, not from the entity, in the
			// caller's culture.
			return diagram.GetAttributeValue(type, culture: culture);
		}

		/// <inheritdoc/>
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return !context.Method.TryGetAttributeType(type, out IAttributeType attributeType) ? this.GetValue(context, entity, culture, type) == null : attributeType.IsEmpty(this.GetValue(context, entity, culture, type));
		}

		/// <inheritdoc />
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
