namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;

	using Evvitor.Base.Framework.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Storage;

	/// <summary>
	/// Attribute value provider to check if based on attribute value or type an element is connected to another type.
	/// </summary>
	public class IsConnectedWithFallbackValueProvider : IAttributeValueProvider
	{
		private readonly string _connectedType;

		/// <summary>
		/// Initializes a new instance of the <see cref="IsConnectedWithFallbackValueProvider" /> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		/// <exception cref="ArgumentException">The connected type is missing. (IsConnectedWithFallbackValueProvider)</exception>
		public IsConnectedWithFallbackValueProvider(SettingsBase settings)
		{
			if (!settings.TryGetValue("ConnectedType", out KeyValueSetting setting))
			{
				throw new ArgumentException("The connected type is missing. (IsConnectedWithFallbackValueProvider)");
			}

			_connectedType = setting.Value;
		}

		/// <inheritdoc/>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return true;
		}

		/// <inheritdoc/>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var proxy = entity as EntityProxy;
			// A non-proxy entity has no stored value and falls through to the connection check
			// alone.
			var value = proxy != null ? proxy.OriginEntity.GetAttributeValue(type, culture) : null;
			// A stored true wins; a stored false or a non-bool value is still overridden by an
			// existing connection.
			if (value is bool value1)
			{
				return value1 || GetFallbackValue(entity);
			}

			return GetFallbackValue(entity);
		}

		/// <inheritdoc/>
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc/>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			// Only proxies are written; any other entity yields no changes.
			if (!(entity is EntityProxy proxy))
			{
				return Enumerable.Empty<IStorable>();
			}

			return proxy.OriginEntity.SetAttributeValue(type, culture, value);
		}

		private bool GetFallbackValue(IEntity entity)
		{
			// Connected means at least one item of the configured type is connected; entities that
			// are not items are never connected.
			return entity is IItem connectedProxy && connectedProxy.GetConnectedItem(_connectedType, null) != null;
		}
	}
}
