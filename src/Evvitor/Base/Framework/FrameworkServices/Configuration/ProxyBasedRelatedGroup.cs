using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents a related group based on a proxy.
	/// </summary>
	public class ProxyBasedRelatedGroup : IRelatedContextGroup
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ProxyBasedRelatedGroup"/>
		/// class using an proxy object.
		/// </summary>
		/// <param name="proxy">
		/// The proxy object.
		/// </param>
		public ProxyBasedRelatedGroup(ProxyBase proxy)
		{
			// DisplayName is a snapshot taken now, while GetDisplayName asks the proxy again with
			// a culture, so the two can differ.
			Proxy = proxy;
			DisplayName = proxy.Name;
			// The origin key identifies the group, so two versions of one item share a group.
			Key = proxy.OriginKey;
			TextKey = proxy.ElementType.TextKey;
		}

		/// <summary>
		/// Gets the display name of the group.
		/// </summary>
		public string DisplayName { get; }

		/// <summary>
		/// Gets the item's origin key. The origin key is generated when an item
		/// is created and never changes.
		/// </summary>
		public string Key { get; }

		/// <summary>
		/// Gets the proxy resembling the related group.
		/// </summary>
		public ProxyBase Proxy { get; }

		/// <summary>
		/// Gets the text key for a given description.
		/// </summary>
		public string TextKey { get; }

		/// <summary>
		/// Gets the displayed name of the group.
		/// </summary>
		/// <param name="culture">
		/// The user culture to adapt texts.
		/// </param>
		/// <returns>
		/// The displayed name of the group.
		/// </returns>
		public string GetDisplayName(CultureInfo culture)
		{
			return Proxy.GetName(culture: culture);
		}
	}
}
