/*
 * Groups related entities by the primary entity type of a proxy. The key and text key come from
 * that type, and the display name is the type's name localized through the proxy's storage.
 */
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using static Evvitor.FrameworkServicesLocalizationUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	public class RelatedEntityTypeRelatedContextGroup : IRelatedContextGroup
	{
		private readonly IEntityType _entityType;
		private readonly IStorage _storage;

		public RelatedEntityTypeRelatedContextGroup(ProxyBase proxy)
		{
			_storage = proxy.Storage;
			_entityType = proxy.PrimaryEntityType;
		}

		public string Key => _entityType.Key;

		public string TextKey => _entityType.TextKey;

		public string GetDisplayName(CultureInfo culture)
		{
			return _entityType.GetLocalizedDisplayName(_storage, culture);
		}
	}
}
