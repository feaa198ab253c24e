using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents a 'stereotype'-related group.
	/// </summary>
	public class StereotypeRelatedContextGroup : IRelatedContextGroup
	{
		/// <summary>
		/// Unlike ProxyBasedRelatedGroup, every property reads through to the proxy on each access,
		/// so it reflects the proxy's current state.
		/// </summary>
		private readonly ProxyBase _proxy;

		/// <summary>
		/// Initializes a new instance of the <see cref="StereotypeRelatedContextGroup"/>
		/// class using one proxy instance.
		/// </summary>
		/// <param name="proxy">
		/// The proxy object.
		/// </param>
		public StereotypeRelatedContextGroup(ProxyBase proxy)
		{
			_proxy = proxy;
		}

		/// <summary>
		/// Gets the display name of the group.
		/// </summary>
		public string DisplayName => _proxy.Name;

		/// <summary>
		/// Gets the item's origin key. The origin key is generated when an item
		/// is created and never changes.
		/// </summary>
		public string Key => _proxy.OriginKey;

		/// <summary>
		/// Gets the text key for a given description.
		/// </summary>
		public string TextKey => _proxy.ElementType.TextKey;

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
			// Takes the culture into account, whereas DisplayName uses the proxy's default name.
			return _proxy.GetName(culture: culture);
		}
	}
}
